// Stand-in for the CAD host's Eto integration (Rhino.UI) and for the Eto platform that the host
// provides. No Eto platform package is served, so HeadlessPlatform answers every Eto handler with
// a property store and no screen: controls start enabled and visible, a window shows on Show and
// hides on Close, events that follow a property change are raised, and message boxes print.
// The thread that makes the application is the UI thread: its synchronization context, like
// Application.AsyncInvoke and Invoke from another thread (which waits), queues work that
// RunIteration runs. Another thread becomes a UI thread by taking that context.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using Eto;
using Eto.Forms;

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        static Window mainWindow;
        public static Window MainWindow => mainWindow ??= new Form { Title = "Rhino" };
    }

    public static class EtoExtensions
    {
        public static Eto.Drawing.Icon ToEto(this System.Drawing.Icon icon)
        {
            var stream = new MemoryStream();
            icon.Save(stream);
            stream.Position = 0;
            return new Eto.Drawing.Icon(stream);
        }
    }

    /// <summary>The platform the host gives Eto; hand it to <c>new Eto.Forms.Application(...)</c>.</summary>
    public class HeadlessPlatform : Platform
    {
        public override string ID => "Headless";

        public HeadlessPlatform()
        {
            foreach (var type in typeof(Platform).Assembly.GetTypes().Where(t => t.IsInterface && t.Name == "IHandler"))
                Add(type, () => new Handler(type).GetTransparentProxy());
        }

        class Handler : RealProxy
        {
            static readonly ConcurrentQueue<Action> pending = new();
            readonly Dictionary<string, object> values = new();
            readonly Type type;

            public Handler(Type type) : base(type) { this.type = type; }

            Widget Widget => values.TryGetValue("Widget", out var w) ? (Widget)w : null;
            object Callback => (Widget as ICallbackSource)?.Callback;

            void Raise(string name, params object[] args)
                => Callback?.GetType().GetInterfaces().Select(i => i.GetMethod(name)).FirstOrDefault(m => m != null)
                    ?.Invoke(Callback, new object[] { Widget }.Concat(args).ToArray());

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var method = (MethodInfo)call.MethodBase;
                var name = method.Name;
                object result = null;
                if (name.StartsWith("set_") && call.ArgCount == 1)
                {
                    var key = name.Substring(4);
                    bool changed = !values.TryGetValue(key, out var old) || !Equals(old, call.Args[0]);
                    values[key] = call.Args[0];
                    if (call.Args[0] is Application) SynchronizationContext.SetSynchronizationContext(new UIContext());
                    if (changed && key != "Widget") Raise($"On{key}Changed", EventArgs.Empty);
                }
                else if (name.StartsWith("get_") && call.ArgCount == 0)
                {
                    var key = name.Substring(4);
                    if (!values.TryGetValue(key, out result) && (key == "Enabled" || key == "Visible"))
                        result = !(key == "Visible" && Widget is Window);
                }
                else if (name == "Invoke" && SynchronizationContext.Current is UIContext)
                    ((Action)call.Args[0])();
                else if (name == "Invoke" || name == "AsyncInvoke")
                {
                    var action = (Action)call.Args[0];
                    var done = new ManualResetEventSlim();
                    pending.Enqueue(() => { try { action(); } finally { done.Set(); } });
                    if (name == "Invoke") done.Wait();
                }
                else if (name == "RunIteration")
                    while (pending.TryDequeue(out var action)) action();
                else if (name == "Show")
                {
                    values["Visible"] = true;
                    Raise("OnShown", EventArgs.Empty);
                }
                else if (name == "Close")
                {
                    var e = new CancelEventArgs();
                    Raise("OnClosing", e);
                    if (!e.Cancel)
                    {
                        values["Visible"] = false;
                        Raise("OnClosed", EventArgs.Empty);
                    }
                }
                else if (name == "ShowDialog" && type == typeof(MessageBox.IHandler))
                {
                    values.TryGetValue("Caption", out var caption);
                    values.TryGetValue("Text", out var text);
                    Console.WriteLine(caption == null ? $"{text}" : $"{caption}: {text}");
                    result = DialogResult.Ok;
                }
                if (result == null && method.ReturnType.IsValueType && method.ReturnType != typeof(void))
                    result = Activator.CreateInstance(method.ReturnType);
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }

            class UIContext : SynchronizationContext
            {
                public override void Post(SendOrPostCallback d, object state) => pending.Enqueue(() => d(state));
            }
        }
    }
}

namespace Rhino.UI.Controls
{
    /// <summary>A thin line between rows of a panel.</summary>
    public class Divider : Drawable
    {
        public Eto.Drawing.Color Color { get; set; }
    }
}
