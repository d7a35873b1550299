/*
 * Shared constants for the application: dictionary indexes, file-dialog filters and extensions for
 * its document types, per-edition private config paths, list binding paths and text delimiters.
 * Because these are const, each value is copied into callers at compile time. Other assemblies see
 * a change only after they are rebuilt.
 */
namespace Lorralor.Assemble.ViewModel.Common
{
    public static class Const
    {
        public const int ApplicationResourceDictionary = 0;
        public const int ApplicationStyleDictionary = 1;
        /// <summary>
        /// Filters use the dialog syntax of description|pattern pairs, so '|' separates each pair
        /// and must not appear inside a description.
        /// </summary>
        public const string SchemaFileFilter = "Template Files (*.vls)|*.vls";
        public const string FunctionblockFileFilter = "Functionblock Files (*.vlfb)|*.vlfb";
        public const string ControlSystemFileFilter = "Control System Files (*.vcss)|*.vcss";
        /// <summary>
        /// Holds two pairs; the second pair is the same text as VisualizationMultiFileFilter.
        /// </summary>
        public const string VisualizationFileFilter = "Visualization Files (*.vvs)|*.vvs|Multi Visualization Config (*.vmvc)|*.vmvc";
        public const string VisualizationMultiFileFilter = "Multi Visualization Config (*.vmvc)|*.vmvc";

        public const string OblerioDaliConfigFileFilter = "Oblerio Dali Konfig (*.csv)|*.csv";
        public const string DaliConfigFileFilter = "Lunatone Dali Konfig (*.csv)|*.csv";

        public const string Ets5KnxConfigFileFilter = "ETS Export XML (*.xml)|*.xml";

        public const string NetworkPortFileFilter = "Network-Port Export (*.csv)|*.csv";

        /// <summary>
        /// Extensions include the leading dot and match the patterns in the filters above.
        /// </summary>
        public const string VisualizationFileExtension = ".vvs";
        public const string MultiVisualizationConfigFileExtension = ".vmvc";

        public const string OverviewFileFilter = "Overview Files (*.vwos)|*.vwos";
        public const string OverviewFileExtension = ".vwos";
        public const string SchemaFileExtension = ".vls";
        public const string ControlSystemFileExtension = ".vcss";
        public const string FunctionblockFileExtension = ".vlfb";
        /// <summary>
        /// Each path begins with a backslash and ends in vapc.db; only the folder part differs.
        /// </summary>
        public const string PrivateConfigFileName = @"\Contoso Software\Assemble\vapc.db";
        public const string OblerioPrivateConfigFileName = @"\OBLERIO\WAGObuilding\vapc.db";
        public const string MecPrivateConfigFileName = @"\Fabrikam\Planner\vapc.db";
        public const string VelvodorServiceUrl = "https://service.example/CustomerService/UploadService.svc";

        /// <summary>
        /// "Key" and "Value" are the property names of KeyValuePair, used for binding list items.
        /// </summary>
        public const string ListValuePath = "Key";
        public const string ListDisplayMemberPath = "Value";

        public const string NoneValuePathString = "None";

        public const char MessageTextDelimiter = '^';

        public const string DefaultIP = "10.1.1.2";

        public const string RS485 = "RS485";

        /// <summary>
        /// TabSplit holds a semicolon, not a tab. TabSplitString is the same character as a string,
        /// so change both together.
        /// </summary>
        public const char TabSplit = ';';
        public const string TabSplitString = ";";
        public const string NullText = "-";
    }
}
