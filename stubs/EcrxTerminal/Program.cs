// Starts the ECRX terminal stand-in: --port <port> --balance <amount>.
using EcrxTerminal;
using System;
using System.Threading;

var port = Array.IndexOf(args, "--port") is var p and >= 0 ? int.Parse(args[p + 1]) : 5757;
var balance = Array.IndexOf(args, "--balance") is var b and >= 0 ? decimal.Parse(args[b + 1]) : 100m;
using var terminal = new Terminal(port, balance, Console.WriteLine);
Console.WriteLine($"ECRX terminal stand-in on 127.0.0.1:{port}, card balance {balance}");
Thread.Sleep(Timeout.Infinite);
