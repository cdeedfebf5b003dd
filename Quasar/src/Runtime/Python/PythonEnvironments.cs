/*
 * Collects installed Python 3 environments into a list. On Windows it reads the Python and
 * Anaconda registry hives, current user before local machine, so entries are added in that order.
 * On Unix it asks a bash shell for the python3 location and version. Other platforms add nothing.
 * No entry is checked against earlier ones, so a version registered in several hives appears
 * several times.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using System.Diagnostics;
using System.Runtime.Remoting;

namespace Quasar.Runtime.Python
{
  public class PythonEnvironments : List<PythonEnvironment>
  {
    public PythonEnvironments()
    {
    }

    public void AutoDetect()
    {
      if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows)
      {
        // The literal 3 is concatenated, so only 3.x keys match. For "3.10-32", group 1 is "3" and
        // group 2 is "10", giving target version "3.10".
        string pythonRegexExpr = "^(" + 3 + ")\\.(\\d+)(-(\\d+))?$";
        // For "Anaconda37-64", the first digit is the major version and the rest the minor, giving
        // "3.7".
        string anacondaRegexExpr = "^Anaconda(\\d)(\\d+)\\-64$";

        //-------------------------------------------------
        // Detect Windows Python Envs
        //-------------------------------------------------
        //Python installations prefer HKCU over HKLM
        GetPythonEnvs(Registry.CurrentUser.OpenSubKey("SOFTWARE"), "Python\\PythonCore", pythonRegexExpr);
        GetPythonEnvs(Registry.CurrentUser.OpenSubKey("SOFTWARE"), "Wow6432Node\\Python\\PythonCore", pythonRegexExpr);

        GetPythonEnvs(Registry.LocalMachine.OpenSubKey("SOFTWARE"), "Python\\PythonCore", pythonRegexExpr);
        GetPythonEnvs(Registry.LocalMachine.OpenSubKey("SOFTWARE"), "Wow6432Node\\Python\\PythonCore", pythonRegexExpr);

        //-------------------------------------------------
        // Detect Anaconda Envs
        //-------------------------------------------------
        GetPythonEnvs(Registry.LocalMachine.OpenSubKey("SOFTWARE"), "Python\\ContinuumAnalytics", anacondaRegexExpr);
        GetPythonEnvs(Registry.LocalMachine.OpenSubKey("SOFTWARE"), "Wow6432Node\\Python\\ContinuumAnalytics", anacondaRegexExpr);

      }
      else if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix)
      {
        //-------------------------------------------------
        // Detect Linux/OSX Python Envs
        //-------------------------------------------------
        Process process = new Process();

        // Commands go to bash on standard input. Closing the input ends the shell, so WaitForExit
        // returns and the output can be read whole.
        process.StartInfo.FileName = "/bin/bash";
        process.StartInfo.RedirectStandardInput = true;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.UseShellExecute = false;
        process.Start();
        process.StandardInput.WriteLine("which python3");  
        process.StandardInput.Flush();
        process.StandardInput.Close();
        process.WaitForExit();
        string pythonExecutable = process.StandardOutput.ReadToEnd().Trim(new char[] { '\r', '\n' });

        //Existing python env.
        if (pythonExecutable != string.Empty)
        {
          // The same Process object is started again with a fresh shell for the second command.
          process.Start();
          process.StandardInput.WriteLine("python3 --version");
          process.StandardInput.Flush();
          process.StandardInput.Close();   
          process.WaitForExit();
          string versionString = process.StandardOutput.ReadToEnd().Trim(new char[] { '\r', '\n' });
          // The output is expected in the form "Python 3.10.12", so the last space-separated token
          // "3.10.12" is the version.
          versionString = versionString.Split(new char[] { ' ' }).Last();
          string name = pythonExecutable + " ("+ versionString + ")";
          // Only the executable path is known here, so it fills the Python path slot and the other
          // two paths stay empty.
          Add(new PythonEnvironment(name, Version.Parse(versionString), pythonExecutable, string.Empty, string.Empty));
        }
      }
    }

    private void GetPythonEnvs(RegistryKey key, string subKey, string regexExpr)
    {
      // A missing root key or subkey means no installations of that kind, so nothing is added.
      if (key == null)
      {
        return;
      }

      RegistryKey PythonCoreKey = key.OpenSubKey(subKey);
      if (PythonCoreKey == null)
      {
        return;
      }

      Regex pythonVersionRegex = new Regex(regexExpr);
      // The minor version is sorted as an integer, so 3.11 comes before 3.9, and newer versions
      // are added first within each hive.
      var pythonCoreVersions = from n in PythonCoreKey.GetSubKeyNames() let m = pythonVersionRegex.Match(n) where m.Success orderby int.Parse(m.Groups[2].Value) descending, string.IsNullOrEmpty(m.Groups[3].Value) ? 0 : int.Parse(m.Groups[3].Value) descending select new { name = m.Groups[0].Value, targetVersion = m.Groups[1].Value + "." + m.Groups[2].Value };
      foreach (var pythonCoreVersion in pythonCoreVersions)
      {
        string targetVersion = pythonCoreVersion.targetVersion;
        RegistryKey versionKey = PythonCoreKey.OpenSubKey(pythonCoreVersion.name);
        RegistryKey installPathKey = PythonCoreKey.OpenSubKey(pythonCoreVersion.name + "\\InstallPath");
        RegistryKey pythonPathKey = PythonCoreKey.OpenSubKey(pythonCoreVersion.name + "\\PythonPath");

        // Versions without their InstallPath or PythonPath subkeys are skipped.
        if(versionKey == null || installPathKey == null || pythonPathKey == null)
        {
          continue;
        }

        string name = (string)versionKey.GetValue("DisplayName");
        if(string.IsNullOrEmpty(name))
        {
          // With no DisplayName, the name becomes "Python 3.10". A DisplayName lacking the version
          // gets " (version 3.10)" appended.
          name = string.Format("Python {0}", targetVersion);
        }
        else if(!name.Contains(targetVersion))
        {
          name += string.Format(" (version {0})", targetVersion);
        }
        // Reading the empty value name returns the key's default value.
        string installPath = (string)installPathKey.GetValue(string.Empty);
        string pythonPath = (string)pythonPathKey.GetValue(string.Empty);

        // The search path puts installPath\Library\bin ahead of the registered Python path, and
        // the interpreter is taken as Python.exe in the install folder.
        Add(new PythonEnvironment(name, Version.Parse(targetVersion), pythonPath, Path.Combine(installPath, "Library\\bin") + ";" + pythonPath, Path.Combine(installPath, "Python.exe")));
      }
    }
  }
}
