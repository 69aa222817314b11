using System.Text;

namespace ArchiMateExchange
{
    public partial class ArchiRepresentation
    {
        /// <summary>
        /// print model specific description
        /// </summary>
        /// <param name="builder">string builder to add to</param>
        public virtual void VerboseOn(StringBuilder builder)
        {
            builder.AppendLine(Model + " - " + RepresentationType.ToString());
        }

        /// <summary>
        /// the element types a connector may be represented by; none for the other representations
        /// </summary>
        public virtual List<ArchiElt> ConnectorElementChoice() { return new List<ArchiElt>(); }
    }
}
