namespace ArchiMateExchange
{

    /// <summary>
    /// The ancestor class corresponding to both the application (ApplComponent), the composite application (ApplComponent) and the business unit (Organization) classes.
    /// </summary>
    public class ArchiComponent : ArchiElement
    {
        protected ArchiBusinessUnit m_archiOwner;
        public SelroRel.ComponentEntity Component { get { return (SelroRel.ComponentEntity)m_soaScapeEntity; } }
        public ArchiBusinessUnit ArchiOwner { get { return m_archiOwner; } }

        public void SetOwner(ArchiBusinessUnit archiBu)
        {
            m_archiOwner = archiBu;
        }

        /// <summary>
        /// Copies merge state across the Application/Composite conversion. The property dictionary
        /// is assigned by reference, so later edits on either object show on both.
        /// </summary>
        public void UpdateFromPair(ArchiComponent appl)
        {
            m_archiOwner = appl.ArchiOwner;
            m_archiProperties = appl.m_archiProperties;
            m_importedUuid = appl.m_importedUuid;
            ModifiedByMerge = appl.ModifiedByMerge;
        }

        /// <summary>
        /// Leaves Concept at its default; derived constructors set it.
        /// </summary>
        public ArchiComponent() { }
    }
}
