// Stand-in for the .NET Framework namespace System.Runtime.Remoting.Services, which .NET 10
// lacks. Callers import it but use none of its types, so it is declared empty.
namespace System.Runtime.Remoting.Services
{
}
