using System.Collections;
using System.Collections.Generic;

namespace RenraDex.Game.Scenes;

public partial class WorldScene
{
    /// <summary>Option bytes of an NPC interaction request that end a step of the talk.</summary>
    private static class NpcInteractStep
    {
        /// <summary>Ends the talk with the typed input as the final answer.</summary>
        public const byte Finish = 255;
    }

    /// <summary>Load phase of a companion before its model has been asked for.</summary>
    private enum CompanionLoadState
    {
        NotRequested
    }

    private sealed partial class mv
    {
        /// <summary>The scene whose dialog, world state and companions the handler uses.</summary>
        public WorldScene eii;
    }

    /// <summary>
    /// Enumerator over the UI setup steps: each step is one step of <see cref="LoadUiStages"/>,
    /// whose body it runs.
    /// </summary>
    private sealed partial class oh
    {
        private IEnumerator<int> _stages;

        /// <summary>The value of the last step run.</summary>
        public int Current => emg;

        object IEnumerator.Current => emg;

        /// <summary>Runs the next UI setup step; false once all steps have run.</summary>
        public bool MoveNext()
        {
            _stages ??= emi.LoadUiStages().GetEnumerator();
            if (!_stages.MoveNext())
            {
                emf = -1;
                return false;
            }

            emg = _stages.Current;
            return true;
        }

        void IEnumerator.Reset() => throw new NotSupportedException();

        /// <summary>This instance when unused on its own thread, else a fresh one.</summary>
        public IEnumerator<int> GetEnumerator()
        {
            if (emf == -2 && emh == Environment.CurrentManagedThreadId)
            {
                emf = 0;
                return this;
            }

            return new oh(0) { emi = emi };
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
