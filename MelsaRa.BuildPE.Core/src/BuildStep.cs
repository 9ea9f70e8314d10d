using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MelsaRa.BuildPE.Core
{
    public class BuildStep
    {
        public readonly string Name;
        public readonly string Parameter;
        public readonly int ExpectedReturn;

        /// <summary>
        /// A step reports its progress through this; the owning operation relays it to its
        /// listeners.
        /// </summary>
        public event BuildStepStatusChanged BuildStepStatusChangedEvent;

        public BuildStep(string name, string parameter, int expectedReturn)
        {
            Name = name;
            Parameter = parameter;
            ExpectedReturn = expectedReturn;
            // The handler subscribes to a static event and is never removed, so every step created
            // stays reachable and relays every later message.
            CreateFunctions.MessageArrivedEvent += CreateFunctions_MessageArrivedEvent;
        }

        /// <summary>
        /// Invokes the step's method on <see cref="Name"/> in <see cref="CreateFunctions"/>
        /// with the parameters passed in <see cref="Parameter"/>.
        /// </summary>
        /// <returns>
        /// The return value the method provides - compared against
        /// <see cref="ExpectedReturn"/> by the caller - or -1 when no method could be invoked.
        /// </returns>
        public int RunStep()
        {
            MethodInfo[] methods = typeof(CreateFunctions).GetMethods();
            LogClass.WriteToLog("Invoke method " + Name);
            // Several overloads may share the name; each is tried in turn until one returns.
            foreach( MethodInfo method in methods.Where(m => m.Name == Name) )
            {
                try
                {
                    LogClass.WriteToLog("Invoke method " + Name);
                    // Argument counts or types that do not fit throw other than
                    // TargetInvocationException and leave this method.
                    return (int)method.Invoke(null, ParseParameter(Parameter));
                }
                catch( TargetInvocationException exception )
                {
                    // The method threw - log it and try the next method of that name
                    LogClass.WriteToLog(exception.Message);
                }
            }
            
            LogClass.WriteToLog("Method not found: " + Name);
            return -1;
        }

        private void CreateFunctions_MessageArrivedEvent(object sender, ProgressChangedEventArgs args)
        {
            BuildStepStatusChangedEvent?.Invoke(this,
                new ProgressChangedEventArgs(args.ProgressPercentage, args.UserState));
        }

        /// <summary>
        /// Splits the parameter line of a build step into its individual, unquoted
        /// arguments.
        /// </summary>
        private static object[] ParseParameter(string p)
        {
            // Each match ends with a quote, so text not closed by a quote yields no argument; e.g.
            // "\"a\" \"b\"" gives a and b.
            Regex regex = new("[\"']?(.*?)[\"']", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
            // Joining quoted arguments that a single space separates makes the adjacent quote
            // pairs split cleanly.
            var matches = regex.Matches(p.Replace("\" \"", "\"\""));

            object[] arguments = new object[matches.Count];
            for( int i = 0; i < matches.Count; i++ )
            {
                arguments[i] = matches[i].Value.Replace("\"", "");
            }
            return arguments;
        }
    }
}
