using System;

namespace Lotr.Updater.Core.SelfUpdate
{
    /// <summary>What the running copy answered.</summary>
    public enum PeerReply
    {
        /// <summary>No answer within the timeout.</summary>
        None,
        /// <summary>It stays and is on screen.</summary>
        Ack,
        /// <summary>It is leaving.</summary>
        Bye,
    }

    /// <summary>How a second start ended.</summary>
    public enum SecondStartOutcome
    {
        /// <summary>The running copy brought its window forward (or stays because it is busy); this one exits.</summary>
        ShowExisting,
        /// <summary>The running copy left and this one holds the lock.</summary>
        TookOver,
        /// <summary>The running copy did not answer, or did not give the lock up.</summary>
        NoAnswer,
    }

    /// <summary>The second copy's side of the line to the copy already running.</summary>
    public interface IInstanceChannel
    {
        /// <summary>Asks the running copy to come to the front; returns at once.</summary>
        void RequestShow();

        /// <summary>Asks the running copy to close; returns at once.</summary>
        void RequestExit();

        /// <summary>The running copy's answer to the last request, or <see cref="PeerReply.None"/> after <paramref name="timeout"/>.</summary>
        PeerReply WaitReply(TimeSpan timeout);

        /// <summary>Waits for the running copy to give up the lock; true once this copy holds it.</summary>
        bool WaitOwnership(TimeSpan timeout);
    }

    /// <summary>A second start: bring the running copy forward, or take over from an older one.</summary>
    public static class SecondStartPolicy
    {
        /// <summary>How long the running copy has to answer.</summary>
        public static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(5);

        /// <summary>How long a copy that said bye has to release the lock (it closes its window and tray first).</summary>
        public static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// True when the running copy is older than this one; a peer whose version cannot be read
        /// (null) is taken for an older build, which did not write it.
        /// </summary>
        public static bool ShouldTakeOver(string myVersion, string peerVersion)
            => peerVersion == null || AppVersions.Compare(peerVersion, myVersion) < 0;

        /// <summary>
        /// Asks the running copy to show itself, or (<paramref name="takeOver"/>) to exit and leave
        /// the lock. A copy asked to exit that is busy answers Ack and stays on screen: that is
        /// <see cref="SecondStartOutcome.ShowExisting"/> too, so nobody closes it mid-install.
        /// </summary>
        public static SecondStartOutcome Run(IInstanceChannel instance, bool takeOver, TimeSpan answerTimeout, TimeSpan exitTimeout)
        {
            if (instance == null) throw new ArgumentNullException(nameof(instance));
            if (takeOver) instance.RequestExit();
            else instance.RequestShow();
            var reply = instance.WaitReply(answerTimeout);
            if (reply == PeerReply.Ack) return SecondStartOutcome.ShowExisting;
            if (takeOver && reply == PeerReply.Bye && instance.WaitOwnership(exitTimeout)) return SecondStartOutcome.TookOver;
            return SecondStartOutcome.NoAnswer;
        }
    }
}
