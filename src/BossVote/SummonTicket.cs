namespace PeldeBex.BossVote
{
    /// <summary>
    /// One use of an approved vote at one altar.
    /// </summary>
    internal sealed class SummonTicket
    {
        private string _altarKey;

        /// <summary>True while an approval is waiting to be used.</summary>
        public bool Armed { get { return _altarKey != null; } }

        /// <summary>
        /// Arming again replaces the altar. Only one approval is held at a time.
        /// </summary>
        public void Arm(string altarKey)
        {
            _altarKey = altarKey;
        }

        /// <summary>True exactly once, and only at the armed altar. Anything else
        /// leaves the ticket alone.</summary>
        public bool TryUse(string altarKey)
        {
            // A different altar returns false without disarming. A summon elsewhere neither uses
            // nor loses the approval.
            if (_altarKey == null || altarKey == null || _altarKey != altarKey) return false;
            _altarKey = null;
            return true;
        }

        public void Disarm()
        {
            _altarKey = null;
        }
    }
}
