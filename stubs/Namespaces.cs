// Namespaces that the phone build named only in using lines; nothing in them is
// called, so they stand here empty.
namespace Microsoft.Xna.Framework.Storage
{
}

namespace System.Windows.Resources
{
}
