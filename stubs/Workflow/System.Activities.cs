// Stand-in for System.Activities, the Windows Workflow Foundation engine that CRM runs custom workflow activities in
// (.NET Framework only). It keeps the members the activities call, and a WorkflowInvoker that runs one activity.
using System.Collections.Generic;
using System.Linq;

namespace System.Activities
{
    public abstract class CodeActivity
    {
        protected internal abstract void Execute(CodeActivityContext context);
    }

    public class CodeActivityContext
    {
        internal readonly IList<object> Extensions;

        internal readonly Dictionary<Argument, object> Values = new Dictionary<Argument, object>();

        internal CodeActivityContext(IList<object> extensions)
        {
            Extensions = extensions;
        }

        public T GetExtension<T>() where T : class
        {
            return Extensions.OfType<T>().FirstOrDefault();
        }
    }

    public abstract class Argument
    {
        public T Get<T>(CodeActivityContext context)
        {
            return context.Values.TryGetValue(this, out object value) && value is T typed ? typed : default(T);
        }
    }

    public class InArgument<T> : Argument
    {
        public T Get(CodeActivityContext context)
        {
            return Get<T>(context);
        }
    }

    public class OutArgument<T> : Argument
    {
        public void Set(CodeActivityContext context, T value)
        {
            context.Values[this] = value;
        }
    }

    public class WorkflowInvoker
    {
        private readonly CodeActivity activity;

        public WorkflowInvoker(CodeActivity activity)
        {
            this.activity = activity;
        }

        public IList<object> Extensions { get; } = new List<object>();

        /// <summary>Gives every argument property a fresh argument, sets the inputs by property name, runs the activity
        /// and returns each output argument's value by property name.</summary>
        public IDictionary<string, object> Invoke(IDictionary<string, object> inputs)
        {
            var context = new CodeActivityContext(Extensions);
            var arguments = new Dictionary<string, Argument>();
            foreach (var property in activity.GetType().GetProperties().Where(p => typeof(Argument).IsAssignableFrom(p.PropertyType)))
            {
                var argument = (Argument)Activator.CreateInstance(property.PropertyType);
                property.SetValue(activity, argument);
                arguments[property.Name] = argument;
                // An input name that matches no argument property is silently ignored in this
                // stub, whereas the WorkflowInvoker of System.Activities throws ArgumentException
                // for keys that do not map to arguments.
                if (inputs.TryGetValue(property.Name, out object value))
                {
                    context.Values[argument] = value;
                }
            }
            activity.Execute(context);
            var outputs = new Dictionary<string, object>();
            foreach (var pair in arguments.Where(a => a.Value.GetType().GetGenericTypeDefinition() == typeof(OutArgument<>)))
            {
                Type type = pair.Value.GetType().GetGenericArguments()[0];
                outputs[pair.Key] = context.Values.TryGetValue(pair.Value, out object value) ? value : (type.IsValueType ? Activator.CreateInstance(type) : null);
            }
            return outputs;
        }
    }
}
