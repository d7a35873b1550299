using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Commands;
using Lorralor.Assemble.Model.Scripts;
using Lorralor.Assemble.Model.Communication.Linux;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Repository;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Building;

using Lorralor.Assemble.Model.Schem;
using Lorralor.Assemble.Model.Import.FromVis4;

using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.BITBase;




namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Basisklasse zur Erstellung der verschiedenen Port-Möglichkeiten.
    /// </summary>
    public class KNXBasePortMfc : BasicPortBaseMfc, ITimedGetValue
    {
        #region Ctor /Dtor

        /// <summary>
        /// Basiskonstruktor für die Ableitung.
        /// </summary>
        /// <param name="parent">der Knoten, der diesen Port hält</param>
        /// <param name="iMAddress">Modulinterne Adresse des Moduls des Ports</param>
        /// <param name="porttype">Moduldef. - Der Typ des Ports.</param>
        /// <remarks>AnyPortBase, TMF done</remarks>
        public KNXBasePortMfc( AnyModulMfc parent,
                                     ushort iMAddress,
                                     PortTypes porttype):
                                     base( parent,
                                           iMAddress,
                                           porttype)
        { // Konstruktor KNXBasePortMfc
            // Starts with an interval of 0 for the timed value read, on both module and
            // FunctionBlock ports.
            GetValueInterval = 0;
        } // end of Konstruktor KNXBasePortMfc

        /// <summary>
        /// Basiskonstruktor für die Ableitung.
        /// </summary>
        /// <param name="fb">der FunctionBlock, der diesen Port hält</param>
        /// <param name="iFBAddress">FunctionBlock-interne Adresse des Ports</param>
        /// <param name="porttype">Der Typ des Ports.</param>
        public KNXBasePortMfc( FunctionBlockMfc fb,
                                     ushort iFBAddress,
                                     PortTypes porttype):
                                     base( fb,
                                           iFBAddress,
                                           porttype)
        { // Konstruktor KNXBasePortMfc
            // Same interval setting as the module constructor, so both ways of building a port
            // behave the same.
            GetValueInterval = 0;
        } // end of Konstruktor KNXBasePortMfc

        #endregion Ctor /Dtor

    } // end - public class KNXBasePortMfc
}
