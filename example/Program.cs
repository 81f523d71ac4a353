/*
 * Top-level statements create the example game, run it, and dispose it when it exits.
 */
using VoxyEngine.Example;

using var game = new ExampleGame();
game.Run();
