/*
 * Holds MItem values in the items array and count field inherited from ioman.Collection, where
 * only the first count slots are in use. IndexOf searches backwards, AddRange appends another list
 * and grows the array only when it runs short, and ToArray returns new copies of each element
 * rather than the stored ones.
 */
namespace SyLib
{
    /// <summary>
    /// 数式配列です．
    /// </summary> 
    public class MItemList : ioman.Collection<MItem>
    {
        #region Constructors
        /// <summary>
        /// 数式配列の新しいインスタンスを初期化します．
        /// </summary>
        public MItemList()
        {
        }
        /// <summary>
        /// 指定した容量で数式配列の新しいインスタンスを初期化します．
        /// </summary>
        /// <param name="capacity">配列の容量</param>
        public MItemList(int capacity)
            : base(capacity)
        {
        }
        /// <summary>
        /// 指定した要素で数式配列の新しいインスタンスを初期化します．
        /// </summary>
        /// <param name="items">配列の要素</param>
        public MItemList(MItem[] items)
        {
            // The given array is kept as is, not copied, so later writes to it show up in this
            // list and its whole length counts as elements.
            this.items = items;
            this.count = items.Length;
        }
        #endregion
        /// <summary>
        /// 指定した数式が最後に現れるインデックスを返します．
        /// </summary>
        /// <param name="value">検索する数式</param>
        /// <returns>一致した数式のインデックス</returns>
        public int IndexOf(MItem value)
        {
            // 指定した値に一致する最後の要素のインデックスを返す
            for (int i = count - 1; i >= 0; i--)
            {
                // Uses MItem's == operator; starting from count - 1 means the last match wins, and
                // an empty list returns -1 at once.
                if (items[i] == value)
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// コレクションの最後尾に項目を加えます．
        /// </summary>
        /// <param name="Items">追加する項目</param>
        public void AddRange(MItemList Items)
        {
            // 追加する項目の配列がなければすぐに返す
            if (Items == null || Items.Count == 0) return;
            // 配列がなければ生成して代入する
            if (items == null)
            {
                // The new array is sized exactly to the incoming elements, with no spare room.
                items = new MItem[Items.Count];
                for (int i = 0; i < Items.Count; i++)
                {
                    items[i] = Items[i];
                }
                count = Items.Count;
            }
            // 配列があれば
            else
            {
                // 配列の必要長が足りない時は
                if (count + Items.Count > items.Length)
                {
                    // The grown array has no spare room: with count 3, length 4 and 2 items to
                    // add, 5 > 4 gives a new array of length 5.
                    MItem[] newItems = new MItem[count + Items.Count];
                    int c = 0;
                    for (int i = 0; i < count; i++ )
                    {
                        newItems[c++] = items[i];
                    }
                    for (int i = 0; i < Items.Count; i++)
                    {
                        newItems[c++] = Items[i];
                    }
                    // 代入して容量を上げる
                    this.items = newItems;
                }
                // 配列の必要長が足りている時は
                else
                {
                    // Enough room: the new items are written into the slots just after count.
                    int n = 0;
                    int m = count;
                    for (int i = 0; i < Items.Count; i++)
                    {
                        this.items[m++] = Items[n++];
                    }
                }
                // 要素数を更新する
                count += Items.Count;
            }
        }
        /// <summary>
        /// 現在のインスタンスの内容のコピーを就計数の配列として作成します．
        /// </summary>
        /// <returns>配列</returns>
        public override MItem[] ToArray()
        {
            // The cast skips any == operator on MItem; empty slots stay null, and MMatrix is
            // tested first so matrices are copied as MMatrix instead of plain MItem.
            MItem[] retEx = new MItem[this.count];
            // 中身の個数だけ
            for (int i = 0; i < this.count; i++)
            {
                // nullでなければ
                if ((object)this.items[i] != null)
                {
                    if (this.items[i] is MMatrix)
                    {
                        retEx[i] = new MMatrix(this.items[i]);
                    }
                    else
                    {
                        retEx[i] = new MItem(this.items[i]);
                    }
                }
            }
            // 値を返す
            return retEx;
        }
    }
}
