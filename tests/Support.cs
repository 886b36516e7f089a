using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using DalriBex.StandIn;
using Xunit;

// AppState is one static register: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalriBex.Retail
{
    // A fresh register against a fresh backend stand-in, signed in through the login window.
    internal static class Till
    {
        public const string Cashier = "cashier", CashierPassword = "123456";
        public const string Boss = "boss", BossPassword = "888888";
        internal static StandIn.StandIn Server;
        public static string Url = "";

        // Starts a new stand-in on a free loopback port and points the register at it.
        public static void Backend()
        {
            if (Server != null) Server.Dispose();
            // Drops dialog answerers a failed test left running.
            Pump.Forget();
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = StandIn.StandIn.Start(port);
            Url = "http://127.0.0.1:" + port + "/";
            // Removes files an earlier test saved, so Load does not read them.
            if (Directory.Exists(AppState.Dir)) Directory.Delete(AppState.Dir, true);
            AppState.Load();
            AppState.Device.BaseUrl = Url;
            AppState.Device.ReceiptPrinter = "PDF";
            AppState.Receipt.AutoPrint = false;
            AppState.SaveDevice();
            AppState.User = null;
            AppState.Shop = null;
            AppState.Cart.Clear();
            AppState.Member = null;
            AppState.CouponFee = AppState.PromoFee = 0;
            AppState.OrderOffPercent = 0;
            AppState.LastReceipt = null;
            AppState.ClearSoldReview();
            Lang.Use("zh-CN");
            Catalog.LoadLocal();
        }

        // Backend plus a signed-in cashier of a one-shop account, as the login window leaves it.
        public static void Open()
        {
            Backend();
            SignIn(Cashier, CashierPassword);
        }

        public static LoginForm SignIn(string user, string password)
        {
            LoginForm login = new LoginForm();
            login.Show();
            Application.DoEvents();
            Get<InputBox>(login, "userBox").Text = user;
            Get<InputBox>(login, "passBox").Text = password;
            Get<FlatButton>(login, "loginButton").PerformClick();
            return login;
        }

        // The register window, shown and settled, with the catalogue synced.
        public static MainForm Register()
        {
            MainForm main = new MainForm();
            main.Show();
            // Waits for the catalogue to load and the sync button to be enabled again.
            Pump.Until(() => Catalog.Products.Count > 0 && Get<FlatButton>(main, "syncBtn").Enabled);
            return main;
        }

        public static T Get<T>(object owner, string field)
        {
            return (T)Field(owner.GetType(), field).GetValue(owner);
        }

        public static object Call(object owner, string method, params object[] args)
        {
            // Passing a Type calls a static method, with a null target.
            Type t = owner as Type ?? owner.GetType();
            MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            // Unwraps the reflection wrapper, so tests see the exception the method itself threw.
            try { return m.Invoke(owner is Type ? null : owner, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        private static FieldInfo Field(Type t, string name)
        {
            // Walks up the base classes, because GetField does not return private fields declared
            // on a base type.
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return f;
            }
            throw new MissingFieldException(name);
        }

        // Every control under a root, depth first.
        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        // The text fields of a dialog, in the order they were added.
        public static List<InputBox> Inputs(Control root)
        {
            return All(root).OfType<InputBox>().ToList();
        }

        public static FlatButton Button(Control root, string text)
        {
            // Ordinal prefix match; First throws if no button's text starts with the given text.
            return All(root).OfType<FlatButton>().First(b => b.Text.StartsWith(text, StringComparison.Ordinal));
        }
    }

    // Runs the message loop while a modal dialog or a worker thread does its part.
    internal static class Pump
    {
        // Handlers a failed test left waiting must not answer the next test's dialogs.
        public static void Forget()
        {
            foreach (Timer t in answering) t.Dispose();
            answering.Clear();
        }

        public static void Until(Func<bool> done, int ms = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done())
            {
                // Throws after ms milliseconds, 10000 by default. done is checked first, so a
                // condition already true returns at once.
                if (DateTime.UtcNow > end) throw new TimeoutException("waited " + ms + " ms");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        // Answers the next dialogs the code opens, in order: each handler gets the dialog once it shows.
        private static readonly List<Timer> answering = new List<Timer>();

        public static void Answer(params Action<PosDialog>[] handlers)
        {
            Queue<Action<PosDialog>> next = new Queue<Action<PosDialog>>(handlers);
            HashSet<Form> seen = new HashSet<Form>();
            Timer timer = new Timer { Interval = 60 };
            answering.Add(timer);
            timer.Tick += delegate
            {
                // Takes the most recently opened visible dialog not yet answered. Without the seen
                // set, a dialog still closing would get the next handler too.
                PosDialog top = Application.OpenForms.OfType<PosDialog>().LastOrDefault(f => f.Visible && !seen.Contains(f));
                if (top == null) return;
                seen.Add(top);
                Action<PosDialog> act = next.Dequeue();
                // Stopping once the queue empties means Dequeue is never called on an empty queue.
                if (next.Count == 0) timer.Stop();
                // Acted on after this tick returns, so a dialog the action opens gets its own ticks.
                top.BeginInvoke(act, top);
            };
            timer.Start();
        }

        // The text of every label in a dialog, joined, to read what it says.
        public static string Says(Control root)
        {
            return string.Join("\n", Till.All(root).OfType<Label>().Select(l => l.Text));
        }
    }
}
