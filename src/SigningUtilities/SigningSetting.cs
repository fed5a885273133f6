/*
 * Signing settings that can be deep-copied and ordered. A list of them compares without regard to
 * order by sorting copies of both lists, and its Equals and GetHashCode follow that comparison.
 */
using System;
using System.Collections.Generic;

namespace DALRORO.SigningUtilities
{
    public class SigningSetting : IComparable<SigningSetting>, ISigningSetting
    {
        public SigningSetting()
        {
        }

        public SigningAction Action
        {
            get;
            set;
        }
        public byte[] PublicKey
        {
            get;
            set;
        }
        public string UsedBy
        {
            get;
            set;
        }
        public string KeyContainer
        {
            get;
            set;
        }

        /// <summary>
        /// Orders by Action, then by KeyContainer only when Action is Sign, then by key length,
        /// then byte by byte. For example, keys {1,2} and {1,3} give -1. UsedBy is never compared.
        /// </summary>
        public int  CompareTo(SigningSetting other)
        {
	        int ret = Action.CompareTo(other.Action);
	        if (ret != 0)
		        return ret;
	        if (Action == SigningAction.Sign)
	        {
		        ret = KeyContainer.CompareTo(other.KeyContainer);
		        if (ret != 0)
			        return ret;
	        }
	        ret = PublicKey.Length.CompareTo(other.PublicKey.Length);
	        if (ret != 0)
		        return ret;
	        for (int ix = 0; ix < PublicKey.Length; ix++)
	        {
		        ret = PublicKey[ix].CompareTo(other.PublicKey[ix]);
		        if (ret != 0)
			        return ret;
	        }
	        return 0;
        }

        public SigningSetting Clone()
        {
	        SigningSetting other = new SigningSetting();
	        other.Action = Action;
	        // The key array is copied, so the clone does not share bytes with the original.
	        other.PublicKey = PublicKey.Clone() as byte[];
	        other.UsedBy = UsedBy;
	        other.KeyContainer = KeyContainer;
	        return other;
        }
    }

    public class SigningSettingList : List<SigningSetting>, IComparable<SigningSettingList>
    {
        public SigningSettingList()
        {
        }

        public SigningSettingList Clone()
        {
	        SigningSettingList other = new SigningSettingList();
	        foreach (SigningSetting i in this)
	        {
		        other.Add(i.Clone());
	        }
	        return other;
        }

        public int CompareTo(SigningSettingList other)
        {
	        // Lists of different sizes order by count alone.
	        int ret = Count.CompareTo(other.Count);
	        if (ret != 0)
		        return ret;

	        // Copies are sorted so neither list's own order changes. [A,B] and [B,A] therefore
	        // compare equal.
	        SigningSetting[] sortedThis = new SigningSetting[Count];
	        SigningSetting[] sortedOther = new SigningSetting[Count];
	        this.CopyTo(sortedThis);
	        other.CopyTo(sortedOther);
	        Array.Sort(sortedThis);
	        Array.Sort(sortedOther);

	        for (int ix = 0; ix < Count; ix++)
	        {
		        int subRet = sortedThis[ix].CompareTo(sortedOther[ix]);
		        if (subRet != 0)
			        return subRet;
	        }
	        return 0;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            // For any object that is not a SigningSettingList, this falls back to List's inherited
            // Equals.
            if (! (obj is SigningSettingList))
                return base.Equals(obj);
            SigningSettingList other = obj as SigningSettingList;

            return CompareTo(other) == 0;
        }

        public override int GetHashCode()
        {
            // Combined without regard to order from what CompareTo compares, so equal lists hash
            // alike.
            int hash = Count;
            foreach (SigningSetting setting in this)
                hash ^= setting.Action.GetHashCode();
            return hash;
        }
    }
}
