/*
 * Keeps a port as text and reports it as an int, with -1 for null, empty or non-numeric text. Only
 * the Number setter, not the constructors, marks the port as modified.
 */
namespace Codice.CM.Server
{
   public class PortConf
   {
      public PortConf(int port)
      {
         mNumber = port.ToString();
      }
      public PortConf(string port)
      {
         mNumber = port;
      }

      public int Number
      {
         get
         {
            int port;
            if (int.TryParse(mNumber, out port))
               return port;

            return -1;
         }

         set
         {
            mbWasModified = true;
            mNumber = value.ToString();
         }
      }

      public bool WasModified()
      {
         return mbWasModified;
      }

      string mNumber;
      bool mbWasModified = false;
   }
}
