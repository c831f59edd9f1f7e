namespace RapBattle {
    // One attack as it travels: its index and how it ended.
    struct RemoteAttack {
        public int Index;
        public bool Success, Parried;
    }

    // One note of the sync track as it travels: what it was and how it was
    // hit.
    struct RemoteNote {
        /// <summary>
        /// Kind and Rating are bytes, so each must stay within 0-255.
        /// </summary>
        public byte Kind;
        public int Index;
        public byte Rating;
        public int Combo;
    }
}
