// Namespaces that several files import but that hold no types in this program; they are
// declared here so that those using lines compile.

namespace Codice.CM.Common.Attributes { }

namespace Codice.CM.Common.Checkin { }

namespace Codice.CM.Common.Download { }

namespace Codice.CM.Common.Locks { }

namespace Codice.CM.Common.Mount { }

namespace Codice.CM.Common.Tree.Filter { }

namespace Codice.CM.Common.Triggers { }

namespace Codice.CM.Common.Xml { }
