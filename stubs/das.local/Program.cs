// Stand-in for the engine's worker program: listens on loopback on the port of "--urls http://localhost:PORT"
// and ends itself once its --IdleTimeout has passed. Its other arguments are accepted and ignored.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

const string idleTimeoutArgument = "--IdleTimeout=";
var url = new Uri(args[Array.IndexOf(args, "--urls") + 1]);
var idleTimeout = TimeSpan.Parse(args.First(a => a.StartsWith(idleTimeoutArgument)).Substring(idleTimeoutArgument.Length));

var listener = new TcpListener(IPAddress.Loopback, url.Port);
listener.Start();
Thread.Sleep(idleTimeout);
