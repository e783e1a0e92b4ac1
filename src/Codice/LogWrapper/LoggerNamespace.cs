// Several files import this namespace, which holds no types in this program (logging is in
// Codice.LogWrapper); it is declared so that those using lines compile.
namespace Codice.Logger { }
