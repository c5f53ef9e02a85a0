using Get.Front.CaltaLin.Properties;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using TalonService;
using Xunit;

// PluginContext and the plug-in's settings are static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Get.Front.CaltaLin.Tests
{
    /// <summary>
    /// The plug-in as FrontHost's front loads it, against a TalonService on a free loopback port.
    /// </summary>
    public abstract class FrontTest : IDisposable
    {
        /// <summary>
        /// An order of two eligible dishes with card 123,45678 bound and its allowance put on.
        /// </summary>
        protected const string BoundOrder = "new\ndish Обед\ndish Обед\nbutton 123,45678";

        private readonly StringWriter _output = new StringWriter();
        protected readonly TalonServer Talon = new TalonServer(Path.Combine(AppContext.BaseDirectory, "cards.json"));
        protected readonly FrontHost.Front Front;

        protected FrontTest()
        {
            // The front points the configuration at the plug-in's .dll.config before Settings is read.
            Front = new FrontHost.Front(_output);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Talon.Start(port);
            Settings.Default["BaseUrl"] = $"http://127.0.0.1:{port}/";
        }

        protected string Output => _output.ToString();

        /// <summary>
        /// The "Компенсация" entry of card 123,45678 for the configured Vid.
        /// </summary>
        protected JsonNode Allowance => Talon.FindEntries("123", "45678")[0];

        /// <summary>
        /// Starts the plug-in and runs the cashier's commands to the end, as FrontHost's start does.
        /// </summary>
        protected string Run(string commands)
        {
            Front.Start();
            Front.Run(new StringReader(commands));
            return Output;
        }

        /// <summary>
        /// Starts the plug-in and runs the commands one by one, leaving it running.
        /// </summary>
        protected string Start(string commands)
        {
            Front.Start();
            foreach (var command in commands.Split('\n'))
                Front.Execute(command);
            return Output;
        }

        public void Dispose()
        {
            Front.Execute("quit");
            Talon.Dispose();
            Settings.Default.Reload();
        }
    }
}
