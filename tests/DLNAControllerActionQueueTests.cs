/*
 * Checks two behaviours of DLNAControllerActionQueue. An Exit action leaves the queue both exited
 * and dead until a later playback command clears both flags. Ten failed Play actions, ended
 * straight after the queue is built, don't mark it dead.
 */
using System;
using Elnolin.Plugins.DLNA.Helper;
using MediaController.PlayTo;
using Xunit;

namespace DLNA.Tests
{
    public class DLNAControllerActionQueueTests
    {
        [Fact]
        public void AnExitMarksThePlayerExitedAndDeadUntilAnotherCommandFollows()
        {
            var queue = new DLNAControllerActionQueue(() => "renderer");
            Assert.False(queue.IsExited);

            queue.Enqueue(new DLNAControllerAction(DLNAControllerActionType.Exit));
            // The LogCurrentPosition that follows the Exit leaves the queue exited; only the later
            // Play clears the state.
            queue.Enqueue(new DLNAControllerAction(DLNAControllerActionType.LogCurrentPosition));
            Assert.True(queue.IsExited);
            Assert.True(queue.IsDead);

            queue.Enqueue(new DLNAControllerAction(DLNAControllerActionType.Play));
            Assert.False(queue.IsExited);
            Assert.False(queue.IsDead);
        }

        [Fact]
        public void ErrorsInTheFirstSecondsDoNotMarkThePlayerDead()
        {
            var queue = new DLNAControllerActionQueue(() => "renderer");
            for (int i = 0; i < 10; i++)
            {
                var action = queue.Enqueue(new DLNAControllerAction(DLNAControllerActionType.Play));
                // Each action carries an exception when it is ended, so the queue sees ten
                // failures in quick succession.
                action.Exception = new InvalidOperationException();
                queue.ActionEnded(action);
            }

            Assert.False(queue.IsDead);
        }
    }
}
