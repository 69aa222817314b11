/*
 * Pairs a repel law with an attract law, each built from its ForceType and given its own Size.
 */
using System.CodeDom;

namespace SoaScape3D
{
    public class NodeBehaviour
    {
        public Force3D RepelForce;
        public Force3D AttractForce;
        public NodeBehaviour(ForceType repelling, float rv, ForceType attracting, float av)
        {

            // Only the three defined ForceType values create a force. Any other value leaves the
            // field null, and setting Size on the next line then throws.
            switch (repelling)
            {
                case ForceType.Linear:
                    RepelForce = new ForceLinear();
                    break;
                case ForceType.Quadratic:
                    RepelForce = new ForceQuadratic();
                    break;
                case ForceType.Exponential:
                    RepelForce = new ForceExponential();
                    break;
            }
            RepelForce.Size = rv;

            switch (attracting)
            {
                case ForceType.Linear:
                    AttractForce = new ForceLinear();
                    break;
                case ForceType.Quadratic:
                    AttractForce = new ForceQuadratic();
                    break;
                case ForceType.Exponential:
                    AttractForce = new ForceExponential();
                    break;
            }
            AttractForce.Size = av;
        }
    }
}
