/*
 * Tells compilation events whether a compile ran in full or in the background.
 */
namespace Quasar.Spectroscope {
  public enum CompilationMode {
    FullCompilation,
    BackgroundCompilation,
  }
}
