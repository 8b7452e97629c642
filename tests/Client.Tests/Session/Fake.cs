/*
 * Builds a DispatchProxy for an interface T that records the name of each member called and
 * answers it from a table of per-name functions, falling back to default results. Tests call
 * Create, register answers with On, pass Object wherever a T is needed, and read or clear Calls.
 * Property getters are answered under their accessor names, such as get_Profile.
 */
namespace Client.Tests.Session;

using System.Reflection;

/// <summary>
/// An interface whose members answer by name with what <see cref="On"/> set, and otherwise with
/// defaults (completed tasks of default results); it records the names of the members called.
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    /// <summary>
    /// Keyed by member name only, so overloads share one answer; unlike _calls, this table is not
    /// locked.
    /// </summary>
    private readonly Dictionary<string, Func<object?[], object?>> _answers = new();
    private readonly List<string> _calls = new();

    /// <summary>
    /// DispatchProxy.Create returns the proxy typed as T; the double cast yields the same object as
    /// Fake&lt;T&gt;.
    /// </summary>
    public static Fake<T> Create() => (Fake<T>)(object)DispatchProxy.Create<T, Fake<T>>();

    public T Object => (T)(object)this;

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while other threads keep
    /// calling the proxy.
    /// </summary>
    public List<string> Calls
    {
        get
        {
            lock (_calls)
            {
                return _calls.ToList();
            }
        }
    }

    public Fake<T> On(string member, Func<object?[], object?> answer)
    {
        _answers[member] = answer;
        return this;
    }

    public void ClearCalls()
    {
        lock (_calls)
        {
            _calls.Clear();
        }
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        lock (_calls)
        {
            _calls.Add(method!.Name);
        }

        if (_answers.TryGetValue(method.Name, out var answer))
        {
            // Members without parameters can arrive with null args, and answers then get an empty
            // array instead.
            return answer(args ?? []);
        }

        var type = method.ReturnType;
        if (type == typeof(Task))
        {
            return Task.CompletedTask;
        }

        // Unanswered members get defaults. A Task gets a completed task, a Task<R> gets
        // FromResult(null) through reflection (R's default when R is a value type), other value
        // types get a default instance, and void and reference types get null.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [null]);
        }

        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
