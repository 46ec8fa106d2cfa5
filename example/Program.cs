// Does the game server's part for the mod, with the stand-in in stubs/: sets up a world, loads
// the mod, runs its lifecycle and runs the clock.
using System;
using System.IO;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Stub;

if (args.Length > 0) GamePaths.DataPath = Path.GetFullPath(args[0]);

const string Bucket = "{ \"waterTightContainerProps\": { \"whenFilled\": { \"stack\": { \"code\": \"waterportion\" } } } }";
var server = new Server();
var spring = new Block("boilingwater-still-7", Bucket);
var water = new Block("water-still-7", Bucket);
server.Blocks.Add(spring);
server.Blocks.Add(water);
server.Placed[new BlockPos(0, 0, 0)] = spring;
var bather = new ServerPlayer("bather", new BlockPos(0, 0, 0));
var walker = new ServerPlayer("walker", new BlockPos(5, 0, 0));
server.Players.Add(bather);
server.Players.Add(walker);

// The game's order: assets are finalized before the server side starts.
var mod = new HealingSprings.HealingSprings();
mod.AssetsFinalize(server);
mod.StartServerSide(server);

Console.WriteLine("Config: " + Path.Combine(GamePaths.ModConfig, "healingsprings.yaml"));
foreach (var block in new[] { spring, water })
{
    Console.WriteLine("Bucket from " + block.Code.Path + ": " + block.Attributes.Token.SelectToken("waterTightContainerProps.whenFilled.stack.code"));
}
for (int second = 1; second <= 6; second++)
{
    server.RunFor(1000);
    Console.WriteLine($"{second} s: bather in the spring {bather.Entity.Health:0.0#}, walker on the ground {walker.Entity.Health:0.0#}");
}
