namespace Lorralor.Assemble.Model.Connect
{
    /// <summary>
    /// Releases in order, since callers compare with < and >: V32x and V33x follow V320 and V330,
    /// V425_08 follows V420, V52 (5.2) follows V513. Version8 is V008.
    /// </summary>
    public enum SerializeVersion
    {
        V008,
        V100,
        V110,
        V120,
        V200,
        V280,
        V290,
        V300,
        V305,
        V310,
        V311,
        V312,
        V320,
        V32x,
        V330,
        V33x,
        V340,
        V350,
        V360,
        V370,
        V380,
        V400,
        V410,
        V420,
        V425_08,
        V430,
        V440,
        V441,
        V450,
        V500,
        V501,
        V502,
        V510,
        V511,
        V513,
        V52,
        Version8 = V008,
    }
}
