namespace PeldeBex.BossVote
{
    /// <summary>
    /// Remembers who holds one key, and which key, until it is released.
    /// </summary>
    internal sealed class KeyHold
    {
        private object _owner;
        private string _key;

        public bool Holding { get { return _owner != null; } }

        /// <summary>Takes the key for the owner and hands back the previous
        /// holder and key.</summary>
        public string Take(object owner, string key, out object staleOwner, out string staleKey)
        {
            staleOwner = _owner;
            staleKey = _key;
            _owner = owner;
            _key = key ?? "";
            return "";
        }

        /// <returns>True if there is something to give back</returns>
        public bool Release(out object owner, out string key)
        {
            owner = _owner;
            key = _key;
            if (_owner == null) return false;
            _owner = null;
            _key = null;
            return true;
        }
    }
}
