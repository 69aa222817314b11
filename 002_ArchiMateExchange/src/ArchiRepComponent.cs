using System.Text;

namespace ArchiMateExchange
{
    /// <summary>
    /// A flat layout in which each application is one Application Component. The mnemonic is fixed
    /// and does not depend on the definition passed in.
    /// </summary>
    public class ArchiRepComponent : ArchiRepresentation
    {
        private static List<ArchiElt> c_elementChoice = [ArchiRepresentation.ApplicationComponent];

        public override string Mnemonic(ArchiRepDef def)
        {
            return "AppBI";
        }

        /// <summary>
        /// model name (used for report)
        /// </summary>
        public override string Model { set; get; } = "Application";
        public override ArchiModelType ModelType { set; get; } = ArchiModelType.Component;
        public bool OwnershipIncluded { set; get; } = true;

        /// <summary>
        /// constructor
        /// </summary>
        public ArchiRepComponent() 
        {
            RepresentationType = ArchiEltType.ApplicationComponent;
        }


        /// <summary>
        /// this is a flat model, and the model description does not need to be verbose
        /// </summary>
        /// <param name="builder">string builder to add to</param>
        public override void VerboseOn(StringBuilder builder)
        {
            builder.AppendLine("Applications and Composite Applications - Application Component");
            // This only changes the description text. The flag controls nothing else in this
            // class.
            builder.AppendLine(OwnershipIncluded ? "   Associated with the owning Business Unit" : "   No ownership info");
        }

        public override bool IsComponentType() { return true; }
    }
}
