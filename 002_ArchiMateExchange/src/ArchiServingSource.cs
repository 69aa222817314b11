/*
 * Declares an element subtype that adds no state or behaviour to ArchiElement.
 */
#region SOAScheme extension


#endregion

namespace ArchiMateExchange
{
    public class ArchiServingSource : ArchiElement
    {
        /// <summary>
        /// Only chains to the base constructor.
        /// </summary>
        public ArchiServingSource() : base()
        {

        }
    }
}
