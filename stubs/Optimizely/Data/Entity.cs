// Stand-in for Optimizely CMS 12 (EPiServer.Data.Entity): read-only objects and their writable clones.
namespace EPiServer.Data.Entity
{
    public interface IReadOnly
    {
        bool IsReadOnly { get; }
        void MakeReadOnly();
        object CreateWritableClone();
    }
}
