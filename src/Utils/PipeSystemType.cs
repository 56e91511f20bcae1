/*
 * A pipe system type enum whose only member is Heating.
 */
namespace BelviLix.Plugins.Revit.Utils
{
    public enum PipeSystemType
    {
        Heating
    }
}
