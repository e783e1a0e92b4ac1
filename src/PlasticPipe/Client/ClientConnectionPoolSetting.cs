/*
 * A global switch that stops the connection collector from starting or purging.
 */
namespace PlasticPipe.Client
{
        public static class ClientConnectionPoolSetting
        {
            public static bool IsInTesting = false;
        }
}
