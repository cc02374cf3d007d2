/*
 * Helpers that run the program's forms on the test thread. They install the WinForms
 * synchronization context, pump messages while waiting for conditions or tasks, and reach private
 * fields, properties and methods through reflection. Control lookups walk the control tree depth
 * first. RowTitles and ContentMessage read the content panel's rows and message panel by their
 * control names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Diandu.Tests
{
    // The tests drive the program's own forms under Xvfb against the stub server named by DIANDU_CONFIG_ROOT.
    internal static class TestSupport
    {
        /// <summary>
        /// Non-public members are included so tests can read private fields and call private
        /// handlers, static or instance.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Trailing slashes are trimmed so appending paths such as /api never yields a double
        /// slash.
        /// </summary>
        public static string ServerRoot => Environment.GetEnvironmentVariable("DIANDU_CONFIG_ROOT").TrimEnd('/');

        public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diandu");

        public static void UseFormsContext()
        {
            // Async code awaited on this thread then resumes through the message queue, which
            // PumpUntil drains. The context is installed only if the thread lacks one.
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public static void ClearFavorites()
        {
            File.Delete(Path.Combine(DataFolder, "favorites.json"));
        }

        public static void PumpUntil(Func<bool> condition, int seconds = 20)
        {
            // Polls the condition, processing window messages and sleeping 10 ms between checks.
            // It fails with a TimeoutException after the limit, 20 s by default.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in " + seconds + " s");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Await<T>(object task)
        {
            Task<T> typed = (Task<T>)task;
            // Pumping instead of blocking lets continuations posted to the forms context run.
            // GetResult then rethrows the task's own exception rather than an AggregateException.
            PumpUntil(() => typed.IsCompleted);
            return typed.GetAwaiter().GetResult();
        }

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            try
            {
                // The first method with this name and argument count is taken, so overloads with
                // equal counts are not told apart. A Type target means a static call.
                return type.GetMethods(Members).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException ex)
            {
                // The reflection wrapper is removed so tests see the exception the method itself
                // threw.
                throw ex.InnerException;
            }
        }

        public static T Get<T>(object target, string name)
        {
            Type type = target as Type ?? target.GetType();
            object instance = target is Type ? null : target;
            FieldInfo field = type.GetField(name, Members);
            // A field of that name is preferred over a property.
            return (T)(field != null ? field.GetValue(instance) : type.GetProperty(name, Members).GetValue(instance));
        }

        public static void Set(object target, string name, object value)
        {
            // Unlike Get, only fields are looked up, and the target must be an instance.
            target.GetType().GetField(name, Members).SetValue(target, value);
        }

        public static IEnumerable<Control> All(Control root)
        {
            // Pre-order: each child comes before its descendants.
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        public static Button FindButton(Control root, string text)
        {
            // First throws when no button has that text.
            return All(root).OfType<Button>().First(button => button.Text == text);
        }

        public static List<string> RowTitles(Form1 form)
        {
            // Only direct children named as video rows or book cards count, and a row's title is
            // its first Label in depth-first order.
            return Get<FlowLayoutPanel>(form, "flowLayoutPanel1").Controls.Cast<Control>()
                .Where(control => control.Name == "videoListRow" || control.Name == "bookCard")
                .Select(control => All(control).OfType<Label>().First().Text).ToList();
        }

        public static string ContentMessage(Form1 form)
        {
            // The indexer finds the panel by Name and gives null when it is absent. The message is
            // the text of the panel's first child.
            Control panel = Get<FlowLayoutPanel>(form, "flowLayoutPanel1").Controls["videoMessagePanel"];
            return panel == null ? null : panel.Controls[0].Text;
        }

        public static Form1 StartMainWindow()
        {
            UseFormsContext();
            Form1 form = new Form1();
            form.Show();
            // One pass of the message queue; tests still pump for anything loaded asynchronously.
            Application.DoEvents();
            return form;
        }

        public static void CloseAll()
        {
            // OpenForms is copied first, because closing a form removes it from that collection
            // during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
            Application.DoEvents();
        }
    }
}
