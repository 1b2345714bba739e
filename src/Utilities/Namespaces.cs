// Namespaces the files import that hold nothing they use.
namespace GARRETRA.EC.Utilities.Interop { }
namespace GARRETRA.EC.Security { }
namespace EC.Base { }
