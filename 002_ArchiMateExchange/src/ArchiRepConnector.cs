/*
 * Represents connector-based interconnections for one connector type. The typed constructor fixes
 * the connector type and derives the model name and model type from it, while the parameterless
 * one fills in placeholder values for deserialization. Mnemonic builds a short code from the
 * connector type and the representation element, and ToJSON serializes the current settings.
 */
using BRIVANIX;
using SelroRel;
using System.Text;
using System.Text.Json;

namespace ArchiMateExchange
{
    public class ArchiRepConnector : ArchiRepresentation
    {
        private static List<ArchiElt> c_elementChoice = new() { ArchiRepresentation.TechnologyService, ArchiRepresentation.Artifact, ArchiRepresentation.DataObject };
        private static List<ArchiRel> c_app2AppRelChoice = new() { ArchiRepresentation.Flow, ArchiRepresentation.Triggering };

        public override string Model { set; get; }
        public ConnType ConnectorType { set; get; }

        public override string Mnemonic(ArchiRepDef def)
        {
            string mValue;
            // technology service type depends on connector type
            if (ConnectorType == ConnType.Auto || ConnectorType == ConnType.FILE)
            {
                // Only Auto and FILE use the dictionary's connector name as the prefix; all other
                // types share "Data_2".
                mValue = ConnectorEntity.ConnectorNamesDict [ConnectorType] + "_2";
            }
            else   // data object always
            {
                mValue = "Data_2";
            }
            // element type depends on physical/logical/data_transfer
            mValue += RepresentationType == ArchiEltType.Artifact ? "A0" :
                RepresentationType == ArchiEltType.TechnologyService ? "S0" : "D0";
            return mValue;
        }

        /// <summary>
        /// print model specific description
        /// </summary>
        /// <param name="builder">string builder to add to</param>
        public override void VerboseOn(StringBuilder builder)
        {
            builder.AppendLine("'" + ConnectorType.ToString() + "' based interconnections - " + RepresentationType.ToString());
        }

        public ArchiRelType AddonRelationA2A { set; get; } = ArchiRelType.None;

        /// <summary>
        /// create for a given connector type
        /// </summary>
        /// <param name="type">connector type</param>
        public ArchiRepConnector(ConnType type)
        {
            ConnectorType = type;
            // OTHER is never looked up; any other type needs a key in ConnectorNamesDict, or the
            // indexer throws.
            Model = (type == ConnType.OTHER ? "Other Connector" : ConnectorEntity.ConnectorNamesDict[type]);
            // The model type is chosen by the same Auto/FILE test that Mnemonic uses for its
            // prefix.
            ModelType = (type == ConnType.Auto || type == ConnType.FILE) ? ArchiModelType.Q_T_Model : ArchiModelType.DataModel;
            RepresentationType = ArchiEltType.Artifact;
        }

        // for use by serializer
        public ArchiRepConnector()
        {
            // Placeholder defaults that remain until the serializer assigns the real property
            // values.
            RepresentationType = ArchiEltType.Artifact;
            ModelType = ArchiModelType.Undefined;
            Model = "Not set";
        }

        public override bool IsConnectorType() { return true; }
        public override List<ArchiElt> ConnectorElementChoice() { return c_elementChoice; }
        public static List<ArchiRel> App2AppRelChoice() { return c_app2AppRelChoice; }

        public override string ToJSON()
        {
            // Serializes this instance's public properties with default System.Text.Json options.
            return JsonSerializer.Serialize(this);
        }
    }
}
