using System;

namespace telbetia
{
    internal sealed class StateChangedEventArgs : EventArgs
    {
        private bool firstFlag;

        public bool GetFirstFlag()
        {
            return firstFlag;
        }

        public void SetFirstFlag(bool value)
        {
            firstFlag = value;
        }

        private bool secondFlag;

        public bool GetSecondFlag()
        {
            return secondFlag;
        }

        public void SetSecondFlag(bool value)
        {
            secondFlag = value;
        }

        int index;

        public int GetIndex()
        {
            return this.index;
        }

        public void SetIndex(int value)
        {
            this.index = value;
        }

        LicenceStatus target;

        public LicenceStatus GetTarget()
        {
            return this.target;
        }

        public void SetTarget(LicenceStatus value)
        {
            this.target = value;
        }
    }
}
