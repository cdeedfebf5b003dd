/*
 * Marks the start and end of parallel work in ParallelDebugEventDelegate notifications.
 */
using static Quasar.Interpreter.ParallelDoInterpreter;

namespace Quasar.Spectroscope {
  public enum ParallelDebugEvents {
    Start,
    End
  }
}
