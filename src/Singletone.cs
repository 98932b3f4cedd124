using UnityEngine;

/// <summary>
/// Base of a manager that exists once per application. The instance is made and initialized on
/// its first use. When the application quits, isQuitting is set and the instance is shut down.
/// </summary>
public abstract class Singletone<T> where T : Singletone<T>, new()
{
    private static T s_instance;

    protected static bool isQuitting { get; private set; }

    protected static T instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new T();
                s_instance.Init();
                Application.quitting += OnQuitting;
            }

            return s_instance;
        }
    }

    protected abstract void Init();

    protected abstract void Shutdown();

    private static void OnQuitting()
    {
        isQuitting = true;
        s_instance.Shutdown();
    }
}
