/*
 * Output format for DisassembleModule; SASS is its only value.
 */
namespace Quasar.Spectroscope {
  public enum DisassemblerFormat {
    SASS,
  }
}
