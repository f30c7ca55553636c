/*
 * Interface for objects that expose a settable dependency container through DepCon.
 */
namespace Common.Lib.Infrastructure
{
    public interface IDependencyInjectable
    {
        IDependencyContainer DepCon { get; set; }
    }
}
