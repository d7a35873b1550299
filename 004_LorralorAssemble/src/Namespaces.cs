// Namespaces that using directives name and that hold nothing.
namespace Lorralor.Assemble.Model.Extensions { }
