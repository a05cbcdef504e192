/*
 * Owner of a data source: supplies a name, a stream analyzer factory, INI content settings and a
 * project key.
 */
namespace SelveVio.Telemetry
{
  internal interface IDataSourceOwner
  {
    internal string Name { get; }

    internal IStreamAnalyzer CreateStreamAnalyzer(IDataSource dataSource);

    internal bool EnableAutoIniFileContent { get; }

    internal byte[] IniFileContent { get; set; }

    internal ushort ProjectKey { get; set; }
  }
}
