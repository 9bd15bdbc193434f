// Namespaces of this library that the using directives of the window parts import but from
// which they need no type so far; declared here so that those directives resolve.
namespace BaseLib.Forms.Plot { }
namespace BaseLib.Util { }
namespace BaseLib.Num { }
namespace BaseLib.Num.Vector { }
namespace BaseLib.Extensions { }
namespace BaseLib.Controls { }
