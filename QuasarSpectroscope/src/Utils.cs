using System.Reflection;

namespace Quasar.Spectroscope {
  class Utils {
    public Utils() {}

    internal static string AssemblyCopyright {
      get {
        object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(
          typeof(AssemblyCopyrightAttribute), false);
        if (attributes.Length == 0) {
          return string.Empty;
        } else {
          return ((AssemblyCopyrightAttribute) attributes[0]).Copyright;
        }
      }
    }
  }
}
