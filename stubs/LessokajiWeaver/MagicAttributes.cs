// Stand-in for a build-time weaver that no registry serves: only the attribute that Medulla marks.
namespace LessokajiWeaver.MagicAttributes
{
    /// <summary>Marks a member whose value is the compile information.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ReplaceWithCompileInfo : Attribute { }
}
