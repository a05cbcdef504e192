/*
 * Car stream contract: reports whether export is possible, creates a file export, and refreshes
 * statistics.
 */
using SelveVio.Export;

#nullable disable
namespace SelveVio
{
  public interface ICarStream
  {
    bool CanExport { get; }

    IExportFile CreateFileExport();

    void UpdateStatistics();
  }
}
