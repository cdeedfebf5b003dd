/*
 * Holds one detected Python installation as read-only values fixed by the constructor: display
 * name, version, Python path, a semicolon-joined search path and the interpreter executable.
 */
using System;

namespace Quasar.Runtime.Python
{
  public class PythonEnvironment
  {
    public readonly Version version;
    public readonly string name;
    public readonly string pythonPath;
    public readonly string sysPath;
    public readonly string pythonExecutable;
    public PythonEnvironment(string name, Version version, string pythonPath, string sysPath, string pythonExecutable)
    {
      this.name = name;
      this.version = version;
      this.pythonPath = pythonPath;
      this.pythonExecutable = pythonExecutable;
      this.sysPath = sysPath;
    }
  }
}
