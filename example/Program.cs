// The start: does the host's part and no more. It loads the plug-ins as BepInEx does, hosts a round on
// a moon for some simulated seconds and lets the ship leave; what it shows is the plug-in's log.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;

string moon = args.Length > 0 ? args[0] : "Experimentation";
float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 60f;

Chainloader.Load(typeof(LethalLib.Plugin).Assembly);
Chainloader.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "MobPack.dll")));
HostSession.StartHost(2);
HostSession.Land(HostSession.Moon(moon));
HostSession.Run(seconds);
HostSession.Leave();
