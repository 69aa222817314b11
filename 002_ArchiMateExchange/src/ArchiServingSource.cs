#region SOAScheme extension
using SEx = SEE.SoaScheme_Extension;


#endregion

namespace ArchiMateExchange
{
    /// <summary>
    /// Marks the source side of a serving relationship; all behaviour comes from ArchiElement.
    /// </summary>
    public class ArchiServingSource : ArchiElement
    {
        public ArchiServingSource() : base()
        {

        }
    }
}
