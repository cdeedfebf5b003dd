/*
 * Action to take on a code attribute: none, delete or update.
 */
namespace Quasar.Compiler.CodeFactory
{
    public enum CodeAttributeAction
    {
        None,
        Delete,
        Update,
    }
}
