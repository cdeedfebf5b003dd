/*
 * Declares an empty manager class with no state or behaviour.
 */
using Quasar.Compiler;
using Mono.TextEditor;

namespace Quasar.Redshift.GUI.Managers {
    public class CodeFoldingManager {
        public CodeFoldingManager() {
        }
    }
}
