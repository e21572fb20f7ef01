// Stand-in for the AutoMate host: the runtime side of its plug-in API (dispatch, step context, settings).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AutoMate.Plugins.Types;

namespace AutoMate.Plugins.Runtime
{
    /// <summary>
    ///     Names the plug-in class that defines a plug-in runtime.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public Type DefinedBy { get; set; }
    }

    /// <summary>
    ///     Names the activity that a runtime class executes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityRuntimeAttribute : Attribute
    {
        public Type Executes { get; set; }
    }

    /// <summary>
    ///     What the host hands to a step: its binder (the step's settings) and its session name.
    /// </summary>
    public class ExecuteArgs
    {
        public object Binder { get; set; }
        public string SessionName { get; set; }
    }

    /// <summary>
    ///     The task being run: the sessions, variables, datasets and log lines that outlive a step.
    /// </summary>
    public class TaskAction
    {
        public Dictionary<string, object> Sessions { get; } = new Dictionary<string, object>();
        public Dictionary<string, object> Variables { get; } = new Dictionary<string, object>();
        public Dictionary<string, DataSet> Datasets { get; } = new Dictionary<string, DataSet>();
        public List<string> LogLines { get; } = new List<string>();

        /// <summary>When set, an error that a step muffles goes into the log and the step goes on, as in a task set to continue on error.</summary>
        public bool ContinueOnError { get; set; }
    }

    /// <summary>
    ///     The host's dispatch: finds the runtime class of an activity in the plug-in's assembly and runs the step.
    /// </summary>
    public abstract class AmRuntime
    {
        /// <summary>The task's action: one for the whole task run.</summary>
        public TaskAction Action { get; } = new TaskAction();

        /// <summary>
        ///     Runs one step of the task: the runtime class whose [ActivityRuntime] executes the activity.
        /// </summary>
        public void Execute(Type activity, ExecuteArgs args)
        {
            var runtimeType = GetType().Assembly.GetTypes().FirstOrDefault(t =>
                !t.IsAbstract && t.GetCustomAttribute<ActivityRuntimeAttribute>()?.Executes == activity);
            if (runtimeType == null)
                throw new InvalidOperationException("No runtime executes the activity " + activity.Name);
            var runtime = (ActivityRuntime)Activator.CreateInstance(runtimeType);
            runtime.Action = Action;
            runtime.ExecuteStep(args);
        }
    }

    /// <summary>
    ///     The base of every activity runtime.
    /// </summary>
    public abstract class ActivityRuntime
    {
        public TaskAction Action { get; internal set; }

        /// <summary>The step's progress, from 0 to 100.</summary>
        public int Progress { get; set; }

        /// <summary>True when the user stops the task; this host never does.</summary>
        public bool IsTaskAborting { get; internal set; }

        protected internal abstract void ExecuteStep(ExecuteArgs args);

        public void Log(string message, params object[] args)
        {
            Action.LogLines.Add(args != null && args.Length > 0 ? string.Format(message, args) : message);
        }

        /// <summary>
        ///     Runs the delegate; its error ends the step, as the host does by default, or is logged when the task continues on error.
        /// </summary>
        public void Muffle(System.Action action)
        {
            try
            {
                action();
            }
            catch (AutoMateException e) when (Action.ContinueOnError)
            {
                Log(e.Message);
            }
        }

        public void UpdateVariable(string name, object value)
        {
            Action.Variables[name] = value;
        }

        public void CreateDataset(string name, DataSet dataSet)
        {
            Action.Datasets[name] = dataSet;
        }

        /// <summary>This host keeps passwords as given.</summary>
        public string Decrypt(string text)
        {
            return text;
        }

        public string GetSessionName(AmlParam p)
        {
            return p.GetString("SESSION");
        }
    }

    /// <summary>
    ///     The parameters of a step written in AML: a name-to-value dictionary.
    /// </summary>
    public class AmlParam
    {
        private readonly Dictionary<string, string> values;

        public AmlParam(Dictionary<string, string> values)
        {
            this.values = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
        }

        public bool Has(string name)
        {
            return values.ContainsKey(name);
        }

        public string GetString(string name)
        {
            return GetString(name, string.Empty);
        }

        public string GetString(string name, bool allowEmpty)
        {
            var value = GetString(name);
            if (!allowEmpty && string.IsNullOrEmpty(value))
                throw new AutoMateException("The parameter " + name + " is required.");
            return value;
        }

        public string GetString(string name, string defaultValue)
        {
            return values.TryGetValue(name, out var value) ? value : defaultValue;
        }

        public bool GetBoolean(string name, bool defaultValue = false)
        {
            return values.TryGetValue(name, out var value) ? bool.Parse(value) : defaultValue;
        }

        public int GetInt(string name, int defaultValue)
        {
            return values.TryGetValue(name, out var value) ? int.Parse(value) : defaultValue;
        }

        public T GetEnum<T>(string name, T defaultValue, bool matchCase) where T : struct
        {
            return values.TryGetValue(name, out var value) && Enum.TryParse(value, !matchCase, out T result)
                ? result
                : defaultValue;
        }
    }

    /// <summary>
    ///     The proxy kinds of the host's default settings.
    /// </summary>
    public enum ProxyKind
    {
        None,
        HTTP,
        SOCKS4,
        SOCKS5
    }

    /// <summary>
    ///     The host's default proxy: none, until the user sets one.
    /// </summary>
    public class ProxySettings
    {
        public string Hostname { get; set; } = string.Empty;
        public int Port { get; set; }
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public ProxyKind Type { get; set; } = ProxyKind.None;
    }

    /// <summary>
    ///     The host's default settings.
    /// </summary>
    public static class DefaultSettings
    {
        public static ProxySettings Proxy { get; } = new ProxySettings();
    }

    /// <summary>
    ///     Where the host keeps its files.
    /// </summary>
    public static class InfoManager
    {
        /// <summary>The file of SFTP host keys that the user has accepted.</summary>
        public static string GetSftpHostKeyFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                "AutoMate", "SftpHostKeys.txt");
        }
    }
}
