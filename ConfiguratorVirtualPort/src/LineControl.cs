namespace ConfiguratorVirtualPort
{
    /// <summary>
    /// Bits 0x01-0x04 hold the current RTS, DTR and break levels; bits 8, 16 and 32 mark that each
    /// line was set at least once. For example, SetDtrValue(true) then SetRtsValue(false) leaves
    /// Value at 0x1A.
    /// </summary>
    public sealed class LineControl
    {
        private uint all;

        public uint Value
        {
            get { return all; }
        }

        public bool Rts
        {
            get { return (all & 0x01) != 0; }
        }

        public bool Dtr
        {
            get { return (all & 0x02) != 0; }
        }

        public bool Break
        {
            get { return (all & 0x04) != 0; }
        }
        /// <summary>
        /// Sets the rts value.
        /// RtsChange
        /// </summary>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public void SetRtsValue(bool value)
        {
            // The change flag is set even when the level stays the same, and no method here ever
            // clears it.
            all |= 8;
            if(value)
            {
                all |= 0x01;
            }
            else
            {
                // The mask 0xFFFFFFFE keeps the change flags while dropping only the RTS level.
                all &= (0xFFFFFFFF - 0x01);
            } 
        }
        /// <summary>
        /// Sets the DTR value.
        /// DtrChange
        /// </summary>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public void SetDtrValue(bool value)
        {
            all |= 16;
            if(value)
            {
                all |= 0x02;
            }
            else
            {
                all &= (0xFFFFFFFF - 0x02);
            } 
        }
        /// <summary>
        /// Sets the BREAK value.
        /// (BreakChange)
        /// </summary>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public void SetBreakValue(bool value)
        {
            all |= 32;
            if(value)
            {
                all |= 0x04;
            }
            else
            {
                all &= (0xFFFFFFFF - 0x04);
            } 
        }
    }
}
