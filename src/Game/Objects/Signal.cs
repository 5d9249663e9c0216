/*
 * A list of listeners that views add to and remove from; Dispatch calls each one in the order
 * added. The object's update code dispatches after it changes the values the listeners read.
 */
namespace RenlaLio.Game.Objects;

public sealed class Signal
{
    private readonly List<Action> _listeners = [];

    public void Add(Action listener)
    {
        if (listener != null && !_listeners.Contains(listener)) _listeners.Add(listener);
    }

    public void Remove(Action listener) => _listeners.Remove(listener);

    public void Dispatch()
    {
        // A copy, so a listener may remove itself while the signal runs.
        foreach (var listener in _listeners.ToArray()) listener();
    }
}

public sealed class Signal<T>
{
    private readonly List<Action<T>> _listeners = [];

    public void Add(Action<T> listener)
    {
        if (listener != null && !_listeners.Contains(listener)) _listeners.Add(listener);
    }

    public void Remove(Action<T> listener) => _listeners.Remove(listener);

    public void Dispatch(T value)
    {
        foreach (var listener in _listeners.ToArray()) listener(value);
    }
}
