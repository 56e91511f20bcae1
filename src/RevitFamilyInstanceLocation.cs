using Autodesk.Revit.DB;

namespace BelviLix.Plugins.Revit
{
    /// <summary>
    /// Holds a placement frame; Normal is computed once in the constructor and is not updated if
    /// the orientations are changed later.
    /// </summary>
    public class RevitFamilyInstanceLocation
    {
        public RevitFamilyInstanceLocation(XYZ location, XYZ facingOrientation, XYZ handOrientation)
        {
            this.Location = location;
            this.FacingOrientation = facingOrientation;
            this.HandOrientation = handOrientation;
            // The cross product is taken hand times facing; swapping the operands reverses the
            // normal.
            this.Normal = HandOrientation.CrossProduct(FacingOrientation);
        }

        // Summary:
        //     The location point of element placement.
        public XYZ Location { get; set; }
        // Summary:
        //   The hand orientation of the element instance.
        public XYZ HandOrientation { get; set; }
        //   The facing orientation of the element instance.
        public XYZ FacingOrientation { get; set; }
        // Summary:
        //     The cross product of the hand and facing orientations.
        public XYZ Normal { get; set; }
    }
}
