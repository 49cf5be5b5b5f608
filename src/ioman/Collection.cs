namespace ioman
{
    /// <summary>
    /// A growable list over an array. The array may hold more slots than count; a list made with
    /// a size holds that many empty slots, so they can be filled by index.
    /// </summary>
    public class Collection<T>
    {
        protected T[] items;
        protected int count;
        #region Constructors
        public Collection()
        {
        }
        public Collection(int n)
        {
            this.items = new T[n];
            this.count = n;
        }
        #endregion
        public int Count
        {
            get
            {
                return this.count;
            }
        }
        public T this[int index]
        {
            get
            {
                return this.items[index];
            }
            set
            {
                this.items[index] = value;
            }
        }
        public void Add(T value)
        {
            if (this.items == null || this.count == this.items.Length)
            {
                T[] newItems = new T[this.count == 0 ? 4 : this.count * 2];
                for (int i = 0; i < this.count; i++)
                {
                    newItems[i] = this.items[i];
                }
                this.items = newItems;
            }
            this.items[this.count++] = value;
        }
        public void RemoveAt(int index)
        {
            for (int i = index; i < this.count - 1; i++)
            {
                this.items[i] = this.items[i + 1];
            }
            this.items[--this.count] = default(T);
        }
        /// <summary>
        /// A copy of the used slots.
        /// </summary>
        public virtual T[] ToArray()
        {
            T[] array = new T[this.count];
            for (int i = 0; i < this.count; i++)
            {
                array[i] = this.items[i];
            }
            return array;
        }
    }
}
