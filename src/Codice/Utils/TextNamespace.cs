// Several files import this namespace, which holds no types in this program; it is declared
// so that those using lines compile.
namespace Codice.Utils.Text { }
