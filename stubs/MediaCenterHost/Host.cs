// Stand-in for the media-centre host program, doing the host's part and no more: it creates the
// AddInHost, registers MyAddInInstance under the entry point that MyAddInStub.Launch asks for,
// launches MyAddInStub, runs the application thread, and prints each page it is sent to and each
// dialog. It renders nothing: the user reaches the page's model by paths (see Execute).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using vmcNetFlix;

namespace MediaCenterHost
{
    public class Host
    {
        public static readonly Guid ApplicationId = new Guid("{733C3DD2-B581-4a26-B196-F2591E19DB81}");
        public static readonly Guid InstanceEntryPoint = new Guid("{A030EED5-56A1-4bc1-A252-27C95C6AE04C}");

        private static Thread applicationThread;
        private readonly TextWriter output;

        public readonly AddInHost AddInHost = new AddInHost();

        /// <summary>
        /// Every page, dialog and request the add-in made of this host, as printed.
        /// </summary>
        public readonly List<string> Records = new List<string>();

        public Host(TextWriter output)
        {
            this.output = output;
            AddInHost.MediaCenterEnvironment.RegisterEntryPoint(ApplicationId, InstanceEntryPoint, typeof(MyAddInInstance));
            AddInHost.MediaCenterEnvironment.Recorded += Record;
            PageSession.PageLoaded += OnPageLoaded;
            lock (typeof(Host))
            {
                if (applicationThread == null)
                {
                    applicationThread = new Thread(Microsoft.MediaCenter.UI.Application.Run) { IsBackground = true };
                    applicationThread.Start();
                }
            }
        }

        public void LaunchAddIn()
        {
            Invoke(() => AddInHost.Launch(new MyAddInStub()));
        }

        /// <summary>
        /// Carries out action on the application thread and waits for it.
        /// </summary>
        public void Invoke(Action action)
        {
            if (Microsoft.MediaCenter.UI.Application.IsApplicationThread)
            {
                action();
                return;
            }
            Exception failure = null;
            ManualResetEvent done = new ManualResetEvent(false);
            Microsoft.MediaCenter.UI.Application.DeferredInvoke(delegate
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    failure = e;
                }
                done.Set();
            }, null);
            done.WaitOne();
            if (failure != null)
            {
                throw new TargetInvocationException(failure);
            }
        }

        /// <summary>
        /// One user command: "show [path]" prints the page, or the object at path; "path" invokes
        /// the command there or prints it; "path n" chooses option n of a choice, or invokes item n
        /// of a list; "path = text" types text into an editable text and submits it; "back" goes
        /// back a page; "answer yes|no" sets the answer of question dialogs; "stop" stops playback.
        /// A path starts with a property the page was given (Application, Page), e.g.
        /// "Page.Commands 2" or "Page.Page.Content 0".
        /// </summary>
        public void Execute(string line)
        {
            if (line == "stop")
            {
                // The player is the host's: its state changes now, even while the add-in's thread watches it.
                MediaExperience experience = AddInHost.MediaCenterEnvironment.MediaExperience;
                if (experience == null)
                {
                    output.WriteLine("Nothing is playing.");
                }
                else
                {
                    experience.Transport.PlayState = PlayState.Stopped;
                }
                return;
            }
            try
            {
                Invoke(delegate
                {
                    Match command = Regex.Match(line, @"^(?<path>[\w.]+)(\s*=\s*(?<text>.*)|\s+(?<n>\d+))?$");
                    MediaCenterEnvironment environment = AddInHost.MediaCenterEnvironment;
                    if (line == "" || line == "show")
                    {
                        string shown = PageSession.Current.CurrentProperties.ContainsKey("Page") ? "Page" : "Application";
                        Describe(shown, Resolve(shown));
                    }
                    else if (line.StartsWith("show "))
                    {
                        Describe(line.Substring(5), Resolve(line.Substring(5)));
                    }
                    else if (line == "back")
                    {
                        ((HistoryOrientedPageSession)PageSession.Current).BackPage();
                    }
                    else if (line.StartsWith("answer "))
                    {
                        environment.DialogAnswer = line.EndsWith("yes") ? DialogResult.Yes : DialogResult.No;
                    }
                    else if (command.Success)
                    {
                        Act(command.Groups["path"].Value, Resolve(command.Groups["path"].Value), command.Groups["n"], command.Groups["text"]);
                    }
                    else
                    {
                        output.WriteLine("Unknown command: " + line);
                    }
                });
            }
            catch (TargetInvocationException e)
            {
                output.WriteLine("Failed: " + e.InnerException.Message);
            }
        }

        /// <summary>
        /// The host closes: the add-in is unloaded.
        /// </summary>
        public void Close()
        {
            Invoke(AddInHost.Close);
            PageSession.PageLoaded -= OnPageLoaded;
        }

        private void Act(string path, object target, Group index, Group text)
        {
            if (text.Success)
            {
                EditableText editable = (EditableText)target;
                editable.Value = text.Value;
                editable.Submit();
            }
            else if (index.Success)
            {
                int n = Convert.ToInt32(index.Value);
                if (target is Choice)
                {
                    ((Choice)target).ChosenIndex = n;
                }
                else if (((IList)target)[n] is Command)
                {
                    ((Command)((IList)target)[n]).Invoke();
                }
                else
                {
                    Describe(path + "." + n, ((IList)target)[n]);
                }
            }
            else if (target is Command)
            {
                ((Command)target).Invoke();
            }
            else
            {
                Describe(path, target);
            }
        }

        private static object Resolve(string path)
        {
            string[] names = path.Split('.');
            object target = PageSession.Current.CurrentProperties[names[0]];
            foreach (string name in names.Skip(1))
            {
                int index;
                target = int.TryParse(name, out index) ? ((IList)target)[index]
                    : target.GetType().GetProperties().First(p => p.Name == name && p.GetIndexParameters().Length == 0).GetValue(target, null);
            }
            return target;
        }

        private void OnPageLoaded(PageSession session)
        {
            Record("Page " + session.CurrentSource.Substring(session.CurrentSource.LastIndexOf('/') + 1));
            if (session.CurrentProperties.ContainsKey("Page"))
            {
                Describe("Page", session.CurrentProperties["Page"]);
            }
        }

        private void Record(string line)
        {
            lock (Records)
            {
                Records.Add(line);
            }
            output.WriteLine(line);
        }

        /// <summary>
        /// Prints a value; a model with its properties, and its lists and choices numbered.
        /// </summary>
        private void Describe(string label, object value)
        {
            if (value is Choice || value is IList)
            {
                output.WriteLine(label + ":");
                DescribeItems(value);
            }
            else if (value is ModelItem)
            {
                output.WriteLine(label + " (" + value.GetType().Name + "): " + Label(value));
                foreach (PropertyInfo property in value.GetType().GetProperties())
                {
                    if (property.GetIndexParameters().Length > 0 || property.Name == "Owner")
                    {
                        continue;
                    }
                    object propertyValue;
                    try
                    {
                        propertyValue = property.GetValue(value, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        propertyValue = e.InnerException.Message;
                    }
                    output.WriteLine("  " + property.Name + ": " + (propertyValue is Choice ? "[" + Label(((Choice)propertyValue).Chosen) + "]" : Label(propertyValue)));
                    if (propertyValue is Choice || propertyValue is IList)
                    {
                        DescribeItems(propertyValue);
                    }
                }
            }
            else
            {
                output.WriteLine(label + ": " + Label(value));
            }
        }

        private void DescribeItems(object list)
        {
            Choice choice = list as Choice;
            IList items = choice != null ? choice.Options : (IList)list;
            VirtualList virtualList = list as VirtualList;
            for (int i = 0; items != null && i < items.Count; i++)
            {
                if (virtualList != null)
                {
                    virtualList.RequestSlowData(i);
                }
                output.WriteLine("    " + (choice != null && choice.ChosenIndex == i ? "*" : " ") + i + " " + Label(items[i]));
            }
        }

        /// <summary>
        /// What a view would show for a value: its title, else its description, else its text.
        /// </summary>
        private static string Label(object value)
        {
            if (value == null)
            {
                return "";
            }
            PropertyInfo title = value.GetType().GetProperties().FirstOrDefault(p => p.Name == "Title" && p.PropertyType == typeof(string));
            string text = title != null ? (string)title.GetValue(value, null) : null;
            if (String.IsNullOrEmpty(text) && value is ModelItem)
            {
                text = ((ModelItem)value).Description;
            }
            if (value is IList && !(value is string))
            {
                text = ((IList)value).Count + " items";
            }
            if (value is Image)
            {
                text = ((Image)value).Source;
            }
            return String.IsNullOrEmpty(text) ? value.ToString() : text;
        }
    }
}
