/*
 * What an effect module offers the registry: a preparation that checks the context and builds the
 * effect's input, and the effect that runs on that input until it is deactivated.
 */
namespace SchizoLC;

public interface IEffect<T>
{
    void Activate(T context);
    void Deactivate();
}

public delegate bool TryPrepareEffect<T>(EffectContext context, out T prepared);

public enum EffectLocation
{
    Unknown,
    Ship,
    Facility,
    Outdoors
}
