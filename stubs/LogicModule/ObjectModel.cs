// Stand-in for the logic engine's SDK: the node base class, its attributes and services, and the
// host's NodeContext and SchedulerService behind them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Threading.Tasks;
using LogicModule.ObjectModel.TypeSystem;

namespace LogicModule.ObjectModel
{
    public interface INodeContext
    {
        T GetService<T>();
    }

    public interface ISchedulerService
    {
        void InvokeIn(TimeSpan delay, Action action);
    }

    public class ValidationResult
    {
        public bool HasError { get; set; }
        public string Message { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ParameterAttribute : Attribute
    {
        public bool IsRequired { get; set; }
        public int DisplayOrder { get; set; }
        public int InitOrder { get; set; }
        public bool IsDefaultShown { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class InputAttribute : Attribute
    {
        public bool IsRequired { get; set; }
        public bool IsInput { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutputAttribute : Attribute
    {
    }

    public abstract class LogicNodeBase
    {
        protected LogicNodeBase()
        {
        }

        protected LogicNodeBase(INodeContext context)
        {
        }

        public virtual void Startup()
        {
        }

        public virtual void Execute()
        {
        }

        public virtual ValidationResult Validate(string language)
        {
            return new ValidationResult();
        }

        /// <summary>
        /// Looks the key up in the node assembly's own Resources, in the culture of the language.
        /// </summary>
        protected string Localize(string language, string key)
        {
            var resources = new ResourceManager("LogicNodesSDK.Logic.Nodes.Resources", GetType().Assembly);
            return resources.GetString(key, CultureInfo.GetCultureInfo(language));
        }
    }

    public class SchedulerService : ISchedulerService
    {
        public void InvokeIn(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => action());
        }
    }

    public class NodeContext : INodeContext
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>
        {
            [typeof(ITypeService)] = new TypeService(),
            [typeof(ISchedulerService)] = new SchedulerService(),
        };

        public T GetService<T>()
        {
            return (T)services[typeof(T)];
        }
    }
}
