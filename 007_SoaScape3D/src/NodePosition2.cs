namespace SoaScape3D
{
    /// <summary>
    /// A mutable point of the solver's space.
    /// </summary>
    public class NodePosition2
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public NodePosition2() { }

        public NodePosition2(float x, float y, float z)
        {
            X = x; Y = y; Z = z;
        }

        public override string ToString()
        {
            return X + " " + Y + " " + Z;
        }
    }
}
