/*
 * Runs the example game on one dedicated thread and lets tests execute delegates there with that
 * game's GraphicsDevice. The thread builds the game, runs one frame, then runs queued work until
 * disposal. Run queues a delegate, blocks until it finishes and rethrows its failure on the
 * caller. Render builds on Run, and the collection definition shares one fixture across the
 * "Graphics" tests.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using VoxyEngine.Example;
using Xunit;

namespace VoxyEngine.Tests
{
    /// <summary>
    /// Starts the example game for one frame and keeps its GraphicsDevice for the drawing tests.
    /// OpenGL answers only on the thread that made the device, so all their work runs on that one.
    /// </summary>
    public sealed class GraphicsFixture : IDisposable
    {
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private readonly Thread thread;
        private ExampleGame game;
        /// <summary>
        /// A startup failure is kept rather than ending the thread, so the loop still serves work
        /// and each Run reports it.
        /// </summary>
        private ExceptionDispatchInfo startError;

        public GraphicsFixture()
        {
            thread = new Thread(() =>
            {
                try
                {
                    game = new ExampleGame();
                    game.RunOneFrame();
                }
                catch (Exception e)
                {
                    startError = ExceptionDispatchInfo.Capture(e);
                }
                // Takes queued actions one at a time and ends only after Dispose calls
                // CompleteAdding.
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
                // game is null if the ExampleGame constructor threw.
                game?.Dispose();
            });
            thread.Start();
        }

        public string Title => game.Window.Title;

        public void Run(Action<GraphicsDevice> action)
        {
            ExceptionDispatchInfo error = null;
            using ManualResetEventSlim done = new ManualResetEventSlim();
            work.Add(() =>
            {
                try
                {
                    // Each test sees the startup failure itself instead of a null device.
                    startError?.Throw();
                    action(game.GraphicsDevice);
                }
                catch (Exception e)
                {
                    error = ExceptionDispatchInfo.Capture(e);
                }
                done.Set();
            });
            // error is written before done.Set, so it can be read here once the wait returns.
            done.Wait();
            error?.Throw();
        }

        /// <summary>
        /// Clears an 800 by 480 target with a depth buffer, lets draw fill it and reads it back.
        /// </summary>
        public Color[] Render(Action<GraphicsDevice, RenderTarget2D> draw)
        {
            Color[] pixels = new Color[800 * 480];
            Run(device =>
            {
                using RenderTarget2D target = new RenderTarget2D(device, 800, 480, false, SurfaceFormat.Color, DepthFormat.Depth24);
                device.SetRenderTarget(target);
                device.Clear(Color.Black);
                draw(device, target);
                device.SetRenderTarget(null);
                // The target is unbound first, then its pixels are copied into the array before
                // Run returns.
                target.GetData(pixels);
            });
            return pixels;
        }

        public void Dispose()
        {
            // The loop finishes the work already queued, then ends, so Join returns.
            work.CompleteAdding();
            thread.Join();
        }
    }

    [CollectionDefinition("Graphics")]
    public class GraphicsCollection : ICollectionFixture<GraphicsFixture>
    {
    }
}
