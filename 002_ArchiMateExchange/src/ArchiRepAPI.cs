/*
 * Describes one way to lay out APIs in the model. The API element can be an application service or
 * an application interface, and endpoints can optionally be added as an application interface or a
 * technology service. The two type setters validate each value against static choice lists and
 * adjust each other and the endpoint-consuming relation, so the order in which properties are
 * assigned changes the final state. Mnemonic and VerboseOn then turn the current settings into a
 * short code and a readable report.
 */
using System.Text;

namespace ArchiMateExchange
{
    public class ArchiRepAPI : ArchiRepresentation
    {
        /// <summary>
        /// Allowed element and relation options offered to callers; EndpointConsumerRelChoice and
        /// App2AppRelChoice both return the same c_relChoice list instance, while c_relChoiceApi is
        /// a separate list with the same contents.
        /// </summary>
        private static List<ArchiElt> c_apiElementChoice = [ArchiRepresentation.ApplicationService, ArchiRepresentation.ApplicationInterface];
        private static List<ArchiElt> c_endpointElementChoice = [ArchiRepresentation.ApplicationInterface, ArchiRepresentation.TechnologyService];
        private static List<ArchiRel> c_relChoice = [ArchiRepresentation.Serving, ArchiRepresentation.Triggering];
        private static List<ArchiRel> c_relChoiceApi = [ArchiRepresentation.Serving, ArchiRepresentation.Triggering];
        private ArchiEltType m_repTypeApi = ArchiEltType.ApplicationService;
        private ArchiEltType m_repTypeEndpoint = ArchiEltType.ApplicationInterface;

        public override ArchiModelType ModelType { get; set; }
        public bool EndpointsIncluded { set; get; } = false;
        public ArchiEltType RepTypeApi    // Application Service|Interface 
        {
            set
            {
                // Validation compares only the Type of each allowed entry; any other element type
                // throws and leaves the current value unchanged.
                if (c_apiElementChoice.Find(v => v.Type == value) == null) throw new Exception("Type not allowed");
                m_repTypeApi = value;
                // Assigns through the RepTypeEndpoint property, so its setter also runs and forces
                // EndpointConsumingRel to Triggering.
                if (value == ArchiEltType.ApplicationInterface) RepTypeEndpoint = ArchiEltType.TechnologyService;
            }
            get => m_repTypeApi;
        }
        public ArchiEltType RepTypeEndpoint   // Technology Service|Application Interface - MUST BE 2ND !!
        {
            set
            {
                // Choosing ApplicationInterface here writes m_repTypeApi directly rather than
                // through RepTypeApi, which avoids the two setters calling each other; after
                // either setter runs, API and endpoint are never both ApplicationInterface.
                if (c_endpointElementChoice.Find(v => v.Type == value) == null) throw new Exception("Type not allowed");
                m_repTypeEndpoint = value;
                // Overwrites any EndpointConsumingRel assigned earlier, so a different consuming
                // relation must be set after the endpoint type.
                if (value == ArchiEltType.TechnologyService) EndpointConsumingRel = ArchiRelType.Triggering;
                if (value == ArchiEltType.ApplicationInterface) m_repTypeApi = ArchiEltType.ApplicationService;
            }
            get => m_repTypeEndpoint;
        }
        public ArchiRelType EndpointConsumingRel { set; get; } = ArchiRelType.Serving;
        public ArchiRelType ApiConsumingRel { set; get; } = ArchiRelType.None;
        public ArchiRelType AddonRelationA2A { set; get; } = ArchiRelType.None;

        /// <summary>
        /// model name (used for report)
        /// </summary>
        public override string Model { set; get; } = "API";

        /// <summary>
        /// default constructor
        /// </summary>
        public ArchiRepAPI()
        {
        }

        public static List<ArchiElt> ApiElementChoice()
        {
            return c_apiElementChoice;
        }
        public static List<ArchiElt> EndpointElementChoice()
        {
            return c_endpointElementChoice;
        }
        public static List<ArchiRel> EndpointConsumerRelChoice()
        {
            return c_relChoice;
        }
        public static List<ArchiRel> ApiConsumerRelChoice()
        {
            return c_relChoiceApi;
        }
        public static List<ArchiRel> App2AppRelChoice()
        {
            return c_relChoice;
        }

        /// <summary>
        /// return mnemonic number for this print
        /// </summary>
        /// <param name="def">path definition - the simple sample #0)</param>
        /// <returns>mnemonic value (example: API_111)</returns>
        public override string Mnemonic(ArchiRepDef def)
        {
            string mValue = "API_";
            if (EndpointsIncluded)
            {
                if (RepTypeEndpoint == ArchiEltType.TechnologyService)
                {
                    mValue += RepTypeApi == ArchiEltType.ApplicationService ? "4" : "5";
                }
                else
                {
                    mValue += "3";
                }
                // Only Serving gives S0; Triggering and any other value give T0.
                mValue += EndpointConsumingRel == ArchiRelType.Serving ? "S0" : "T0";
            }
            else
            {
                // Without endpoints the digit comes from the API type alone, e.g.
                // ApplicationInterface with ApiConsumingRel Triggering gives "API_2T0"; with
                // endpoints, a TechnologyService endpoint under an ApplicationService API with
                // Serving gives "API_4S0".
                mValue += (RepTypeApi == ArchiEltType.ApplicationService ? "1" : "2");
                // ApiConsumingRel defaults to None, which also produces T0 here.
                mValue += ApiConsumingRel == ArchiRelType.Serving ? "S0" : "T0";
            }
            return mValue;
        }

        /// <summary>
        /// print model specific description
        /// </summary>
        /// <param name="builder">string builder to add to</param>
        public override void VerboseOn(StringBuilder builder)
        {
            builder.AppendLine("APIs - " + RepTypeApi.ToString());
            // The providing relationship is derived from the API type, not stored: Realization for
            // a service, Composition for an interface.
            builder.AppendLine("   Providing relationship - " + (RepTypeApi == ArchiEltType.ApplicationService ? "   Realization" : "   Composition"));
            if (EndpointsIncluded)
            {
                builder.AppendLine("   Endpoints - " + RepTypeEndpoint.ToString());
                builder.AppendLine("   Endpoint-consuming relationship - " + EndpointConsumingRel.ToString());
                // With endpoints, the API-consuming line appears only when it has been set;
                // without endpoints it is printed even when it is None.
                if (ApiConsumingRel != ArchiRelType.None)
                {
                    builder.AppendLine("   Consuming Applications additionally related to APIs - " + ApiConsumingRel.ToString());
                }
            }
            else
            {
                builder.AppendLine("   API-consuming relationship - " + ApiConsumingRel.ToString());
            }
            if (AddonRelationA2A != ArchiRelType.None)
            {
                builder.AppendLine("   Consumers and providers additionally related - " + AddonRelationA2A.ToString());
            }
        }

        public override bool IsApiType() { return true; }
    }
}
