// The plug-in's piping system kind, passed to BelviLixProjectSystem.
namespace BelviLix.Plugins.Revit.Utils
{
    public enum PipeSystemType
    {
        Heating
    }
}
