namespace TalviMex.Math.Symbolic {
	public class MItemList : TalviMex.Manager.Collection<MItem> {
		public MItemList() : base() { }
		public MItemList(int capacity) : base(capacity) { }
		/// <summary>
		/// Stores the given array itself as the backing store, and every slot counts as filled.
		/// </summary>
		public MItemList(MItem[] items) {
			this.items = items;
			this.count = items.Length;
		}

		/// <summary>
		/// Scans from the end, so it returns the last position where == matches, or -1.
		/// </summary>
		public int IndexOf(MItem value) {
			for(int i = count - 1; i >= 0; i--) if(items[i] == value) return i;

			return -1;
		}

		public void AddRange(MItemList Items) {
			if(Items == null || Items.Count == 0) return;

			// With no backing array yet, allocates one exactly the size of the incoming list.
			if(items == null) {
				items = new MItem[Items.Count];
				for(int j = 0, d = Items.Count; j < d; j++) items[j] = Items[j];
				count = Items.Count;
				return;
			}

			// Grows to exactly the combined size, leaving no spare capacity for later appends.
			if(count + Items.Count > items.Length) {
				MItem[] nums = new MItem[count + Items.Count];

				int m = 0;
				for(int i = 0, t = count; i < t; i++) nums[m++] = items[i];
				for(int j = 0, d = Items.Count; j < d; j++) nums[m++] = Items[j];

				items = nums;
			}
			else {
				int m = 0, k = count;
				for(int n = Items.Count; m < n; m++) items[k++] = Items[m];
			}

			count += Items.Count;
		}

		/// <summary>
		/// Each entry is copied through its own type's constructor, MMatrix or MItem, and null
		/// entries stay null.
		/// </summary>
		public override MItem[] ToArray() {
			MItem[] items = new MItem[count];
			for(int i = 0; i < count; i++) {
				if(this.items[i] != null) {
					if(this.items[i] is MMatrix) items[i] = new MMatrix(this.items[i]);
					else items[i] = new MItem(this.items[i]);
				}
			}

			return items;
		}
	}
}
