/*
 * Represents a symbolic math expression as a tree of MItem nodes. Each node holds a text (operator
 * symbol, function name or operand), a type, an origin and child items, plus a negative flag and
 * an inverse flag that stand for a unary minus and a reciprocal instead of separate nodes. The
 * arithmetic operators build and simplify these trees: subtraction becomes addition of a negated
 * term, division becomes multiplication by an inverted one, sums and products absorb each other's
 * children, numbers are folded, and further simplification is passed to MMath. Operators + and *
 * first hand any MMatrix operand to the MMatrix overloads, as ^ does for a matrix base. ToString
 * renders a tree as text, splitting products into numerator and denominator lists and using () for
 * visible and {} for invisible brackets. Equality through == is structural and order-sensitive,
 * while MathEqual ignores the order of children in sums and products.
 */
using ioman;
using System;

namespace SyLib
{
    public class MItem
    {
        /// <summary>
        /// Child expressions: the operands of an operator or the arguments of a function. The array
        /// constructor fills it with deep copies, but the Items setter and the indexer store
        /// references as given.
        /// </summary>
        protected MItem[] items;
        /// <summary>
        /// Unary minus carried on the node itself; operators read this flag rather than a separate
        /// negation node, so -x is an operand "x" with this set.
        /// </summary>
        protected bool negative;
        /// <summary>
        /// Reciprocal flag: when set the node means 1/this. Division is built on it, since c1 / c2
        /// becomes c1 * (c2 with this flipped).
        /// </summary>
        protected bool inverse;
        /// <summary>
        /// Only read and written through Brackets. Neither the constructors, ToString nor == use
        /// it, so copies made by the constructors leave it at its default.
        /// </summary>
        protected MItemBrackets brackets;
        protected MItemType type;
        protected MItemOrigin origin;
        /// <summary>
        /// Operator symbol such as "+", "*" or "^", a function name, or operand text such as digits
        /// or a variable name; many branches below dispatch on it directly.
        /// </summary>
        protected string text;
        #region Constructos
        /// <summary>
        /// Empty placeholder with no children and Undefined type; rendering it with ToString
        /// reaches the default case and throws.
        /// </summary>
        public MItem()
        {
            this.items = new MItem[0];
            this.type = MItemType.Undefined;
            this.negative = false;
            this.inverse = false;
            this.origin = MItemOrigin.Undefined;
            this.text = "";
        }
        /// <summary>
        /// Deep copy that chains to the array constructor, which copies every child; the top node
        /// built here is a plain MItem whatever the runtime type of value.
        /// </summary>
        public MItem(MItem value)
            : this(value.Items, value.Text, value.Type, value.Origin, value.Negative, value.Inverse)
        {
        }
        /// <summary>
        /// Builds a node from its parts. The items array itself must not be null because its Length
        /// is read, but null entries in it are allowed.
        /// </summary>
        public MItem(MItem[] items, string Text, MItemType Type, MItemOrigin Origin, bool Negative = false, bool Inverse = false)
        {
            // Children are copied one by one so the new tree shares no child nodes with the
            // source. Null slots stay null, which operator ^ relies on when it builds a power with
            // an empty base slot.
            this.items = new MItem[items.Length];

            for (int index = 0; index < items.Length; index++)
            {
                if (items[index] == null)
                {
                    continue;
                }

                // Matrices are copied through the MMatrix constructor so the copy keeps its matrix
                // type; every other child recurses through the copy constructor.
                if (items[index] is MMatrix)
                {
                    this.items[index] = new MMatrix(items[index]);
                }
                else
                {
                    this.items[index] = new MItem(items[index]);
                }
            }

            this.type = Type;
            this.negative = Negative;
            this.inverse = Inverse;
            this.origin = Origin;
            this.text = Text;
        }
        /// <summary>
        /// Parses one operand token. Text must not be empty and must not be just "-", since Text[0]
        /// is read both before and after a leading sign is stripped.
        /// </summary>
        public MItem(string Text)
        {
            this.items = new MItem[0];
            this.type = MItemType.Operand;
            // A leading minus becomes the negative flag, so "-5" gives text "5" with Negative set;
            // the implicit int conversion relies on this for negative values.
            if (Text[0] == '-')
            {
                this.negative = true;
                Text = Text.Remove(0, 1);
            }
            else
            {
                this.negative = false;
            }
            this.inverse = false;
            // Tokens starting with a digit or with LangSelection.sep are numbers (BuiltIn).
            // Anything else, such as "x", "e", "i" or "∞", is UserDefined, which IsNumber and
            // ContainsVariable later use to tell numbers from symbols.
            if (char.IsDigit(Text[0]) || Text[0] == LangSelection.sep)
            {
                this.origin = MItemOrigin.BuiltIn;
            }
            else
            {
                this.origin = MItemOrigin.UserDefined;
            }
            // A number containing the separator is turned into a fraction node rather than kept as
            // a decimal operand.
            if (this.origin == MItemOrigin.BuiltIn && Text.IndexOf(LangSelection.sep) > -1)
            {
                string CutNum = MathMethods.LongNumber(Convert.ToDouble(Text));
                // Splitting CutNum on the separator yields two parts when a fractional part is
                // present.
                string[] CutList = CutNum.Split(LangSelection.sep);
                if (CutList.Length == 2)
                {
                    this.type = MItemType.Operator;
                    this.origin = MItemOrigin.BuiltIn;
                    this.text = "/";
                    // Digits with the separator removed form the numerator, and 10 raised to the
                    // count of fractional digits forms the denominator. With '.' as separator, a
                    // CutNum of 0.25 gives NomVal 25 and DenomVal 10^2 = 100, which are then
                    // passed to MMath.FractionReduction by reference.
                    double NomVal = Convert.ToDouble(CutNum.Replace(LangSelection.sep.ToString(), ""));
                    double DenomVal = Math.Pow(10, CutList[1].Length);
                    MMath.FractionReduction(ref NomVal, ref DenomVal);
                    // The node becomes a two-child "/" operator whose children are parsed again by
                    // this constructor from the reduced values; a sign taken from a leading minus
                    // stays on the "/" node.
                    this.items = new MItem[]
                    {
                        new MItem(MathMethods.NumberToString(NomVal)),
                        new MItem(MathMethods.NumberToString(DenomVal))
                    };
                }
                else
                {
                    // Without a fractional part the stored text is CutNum, the string LongNumber
                    // returned, not the raw token.
                    this.text = CutNum;
                }
            }
            else
            {
                this.text = Text;
            }
        }
        #endregion
        #region Acessors
        /// <summary>
        /// The setter stores the array itself, so later writes through the indexer also change the
        /// caller's array.
        /// </summary>
        public MItem[] Items
        {
            get
            {
                return this.items;
            }
            set
            {
                this.items = value;
            }
        }
        /// <summary>
        /// Reads and writes the child slot directly with no copy; an index outside Items throws.
        /// </summary>
        public MItem this[int Index]
        {
            get
            {
                return this.items[Index];
            }
            set
            {
                this.items[Index] = value;
            }
        }
        public bool Negative
        {
            get
            {
                return this.negative;
            }
            set
            {
                this.negative = value;
            }
        }
        public bool Inverse
        {
            get
            {
                return this.inverse;
            }
            set
            {
                this.inverse = value;
            }
        }
        public MItemBrackets Brackets
        {
            get
            {
                return this.brackets;
            }
            set
            {
                this.brackets = value;
            }
        }
        public MItemType Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
            }
        }
        public MItemOrigin Origin
        {
            get
            {
                return this.origin;
            }
            set
            {
                this.origin = value;
            }
        }
        public string Text
        {
            get
            {
                return this.text;
            }
            set
            {
                this.text = value;
            }
        }
        #endregion
        #region Comparators
        /// <summary>
        /// Проверяет, множители ли равны?
        /// </summary>
        /// <param name="value">Правое выражение</param>
        /// <returns></returns>
        public bool FactorEqual(MItem value)
        {
            // Any two items whose text is "0" are equal here, whatever their sign, type or
            // children.
            if (this.Text == "0" && value.Text == "0")
            {
                return true;
            }
            // At the top level Origin and Inverse are not compared, unlike ==. Children are
            // compared with !=, which goes through == and so does check both.
            if (this.Items.Length != value.Items.Length ||
                this.Negative != value.Negative ||
                this.Text != value.Text ||
                this.Type != value.Type)
            {
                return false;
            }
            else
            {
                int num = this.Items.Length;
                for (int i = 0; i < num; i++)
                {
                    if (this[i] != value[i])
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Определение равенства всех пород с учетом позиции
        /// </summary>
        /// <param name="value">Правое выражение</param>
        /// <returns></returns>
        public bool MathEqual(MItem value)
        {
            // Text must match first, so a sum never equals a product or an operand.
            if (this.text != value.Text)
            {
                return false;
            }
            // Only sums and products are compared without regard to order; every other node falls
            // back to the order-sensitive ==.
            if (this.Text != "+" &&
                this.Text != "*")
            {
                return (this == value);
            }
            // Top-level Origin and Type are not compared here, only sign, inverse flag and child
            // count.
            if (this.negative != value.Negative ||
                this.inverse != value.Inverse ||
                this.Items.Length != value.Items.Length)
            {
                return false;
            }
            else
            {
                // A slot is set to -1 once its child is paired. A child on either side can be
                // paired at most once, because the check fails as soon as either slot is marked.
                int[] thisNum = new int[this.Items.Length];
                int[] valNum = new int[this.Items.Length];
                int num;
                int i;
                // Greedy matching: each child of this takes the first still-unpaired equal child
                // of value. For a+b against b+a, a pairs with value[1] and b with value[0], so
                // both arrays end fully marked.
                for (num = 0, i = this.Items.Length; num < i; num++)
                {
                    for (int j = 0; j < i; j++)
                    {
                        if (thisNum[num] != -1 && valNum[j] != -1 && this[num] == value[j])
                        {
                            thisNum[num] = -1;
                            valNum[j] = -1;
                        }
                    }
                }
                // Any unmarked slot on either side means some child found no partner, so the two
                // collections of children differ.
                for (num = 0, i = this.Items.Length; num < i; num++)
                {
                    if (thisNum[num] != -1 || valNum[num] != -1)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Нет необходимости
        /// </summary>
        /// <param name="obj">Правый объект</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Casts obj to MItem before using ==. A null obj returns false, and an object of
            // another type makes the cast throw InvalidCastException.
            return this == (MItem)obj;
        }
        /// <summary>
        /// Dont needed
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Returns the identity-based hash from object, not a value computed from the fields
            // that == compares.
            return base.GetHashCode();
        }
        #endregion
        #region Statics
        public static MItem Create(MItem Item)
        {
            // Copies Item through the factory, so a matrix function with more than two arguments
            // is built as an MMatrix again.
            return Create(Item.Items, Item.Text, Item.Type, Item.Origin, Item.Negative, Item.Inverse);
        }
        /// <summary>
        /// Создание структуры данных выражения
        /// </summary>
        /// <param name="Items">входные данные значения</param>
        /// <param name="Text">текст выражения/значения</param>
        /// <param name="Type">тип значения/выражения</param>
        /// <param name="Origin">встроено/производно</param>
        /// <param name="Negative">статус унарного минуса</param>
        /// <returns></returns>
        public static MItem Create(MItem[] Items, string Text, MItemType Type, MItemOrigin Origin, bool Negative = false, bool Inverse = false)
        {
            // A Function node named Function.Mat with more than two arguments is built as an
            // MMatrix. Everything else becomes a plain MItem whose children are deep-copied by the
            // array constructor.
            if (Type == MItemType.Function &&
                Text == ioman.Function.Mat &&
                Items.Length > 2)
            {
                return new MMatrix(Items, Negative, Inverse);
            }
            return new MItem(Items, Text, Type, Origin, Negative, Inverse);
        }
        /// <summary>
        /// Объединение массивов со смежными значениями
        /// </summary>
        /// <param name="c1">левый массив</param>
        /// <param name="c2">правый массив</param>
        /// <returns></returns>
        public static MItem[] ItemsAddRange(MItem[] c1, MItem[] c2)
        {
            // Builds a new array holding c1's elements and then c2's. The elements are references,
            // not copies, so [a,b] and [c] give [a,b,c] sharing a, b and c.
            MItem[] array = new MItem[c1.Length + c2.Length];
            int num;
            int num2 = 0;
            for (num = 0; num < c1.Length; num++)
            {
                array[num2++] = c1[num];
            }
            for (num = 0; num < c2.Length; num++)
            {
                array[num2++] = c2[num];
            }
            return array;
        }
        /// <summary>
        /// Встраевание значения в массив
        /// </summary>
        /// <param name="items">массив</param>
        /// <param name="index">позиция</param>
        /// <param name="item">новое значение</param>
        /// <returns></returns>
        public static MItem[] ItemsInsertInto(MItem[] items, int index, MItem item)
        {
            // index may range from 0 to items.Length. Elements before it keep their positions and
            // the rest shift up by one, so [a,b,c] with index 1 and x gives [a,x,b,c]; references
            // are shared, not copied.
            MItem[] array = new MItem[items.Length + 1];
            for (int i = 0; i < index; i++)
            {
                array[i] = items[i];
            }
            array[index] = item;
            for (int i = index; i < items.Length; i++)
            {
                array[i + 1] = items[i];
            }
            return array;
        }
        /// <summary>
        /// удаление единичного значения массива
        /// </summary>
        /// <param name="items">массив</param>
        /// <param name="index">позиция</param>
        /// <returns></returns>
        public static MItem[] ItemsRemoveAt(MItem[] items, int index)
        {
            return ItemsRemoveRange(items, index, 1);
        }
        /// <summary>
        /// Массив обрезается на удаленном диапазоне
        /// </summary>
        /// <param name="items">массив</param>
        /// <param name="index">позиция с которой нужно выпилить какой-то диапазон</param>
        /// <param name="noCount">количество удаляемых элементов</param>
        /// <returns></returns>
        public static MItem[] ItemsRemoveRange(MItem[] items, int index, int noCount)
        {
            // The result has items.Length - noCount slots, and creating the array throws when
            // noCount exceeds items.Length.
            MItem[] array = new MItem[items.Length - noCount];
            int num = 0;
            for (int i = 0; i < array.Length; i++)
            {
                // Once i reaches index, the read offset jumps to noCount and stays there:
                // [a,b,c,d,e] with index 1 and noCount 2 copies a, then d and e. When index is at
                // or past the new length the offset never changes and the tail is simply dropped.
                if (i == index)
                {
                    num = noCount;
                }
                array[i] = items[i + num];
            }
            return array;
        }
        #endregion
        /// <summary>
        /// Получить список значений в числителе вспомогательной функции дает правильное преобразование
        /// в том числе и для текущей структуры
        /// </summary>
        /// <returns></returns>
        public MItemList GetNumeratorList()
        {
            // Factors are returned as copies with the inverse flag cleared, so callers can
            // multiply them as plain values. The node's own sign never appears in the list;
            // operator + reapplies it itself.
            MItemList Num = new MItemList();
            bool HelpInv = this.inverse;
            // In a product, the children whose inverse flag equals the product's own belong to the
            // numerator. For 3*(1/x) that is 3; for an inverted product 1/(a*(1/b)) it is 1/b,
            // returned as b.
            if (this.text == "*")
            {
                for (int i = 0; i < this.items.Length; i++)
                {
                    if (this.items[i].Inverse == HelpInv)
                    {
                        Num.Add(this.items[i].GetItemWithOptions(false, true));
                    }
                }
            }
            else
            {
                // A non-product counts as a single factor and lands in the numerator only when it
                // is not inverted; its sign is dropped and its inverse is already false.
                if (!HelpInv)
                {
                    Num.Add(this.GetItemWithOptions(true, false));
                }
            }
            return Num;
        }
        /// <summary>
        /// Получить список значений в знаменателе вспомогательной функции дает правильное преобразование
        /// в том числе и для текущей структуры
        /// </summary>
        /// <returns></returns>
        public MItemList GetDenumeratorList()
        {
            // Mirror of GetNumeratorList. Product children whose inverse flag differs from the
            // product's go here, and a non-product goes here only when inverted: 1/y gives [y]
            // with sign and inverse cleared.
            MItemList Denom = new MItemList();
            bool HelpInv = this.inverse;
            if (this.text == "*")
            {
                for (int i = 0; i < this.items.Length; i++)
                {
                    if (this.items[i].Inverse == !HelpInv)
                    {
                        Denom.Add(this.items[i].GetItemWithOptions(false, true));
                    }
                }
            }
            else
            {
                if (HelpInv)
                {
                    Denom.Add(this.GetItemWithOptions(true, true));
                }
            }
            return Denom;
        }
        /// <summary>
        /// Копия выражения с заданными опциями
        /// </summary>
        /// <param name="unSigned">Без знака</param>
        /// <param name="unInversed">Без инверсии</param>
        /// <returns></returns>
        public MItem GetItemWithOptions(bool unSigned, bool unInversed)
        {
            // Goes through Create, so the copy's children are deep copies and a matrix function
            // becomes an MMatrix. Passing true for unSigned clears Negative and true for
            // unInversed clears Inverse; otherwise each flag is kept.
            return MItem.Create(this.items, this.text, this.type, this.origin, !unSigned ? this.negative : false, !unInversed ? this.inverse : false);
        }
        /// <summary>
        /// Является ли число
        /// </summary>
        /// <returns></returns>
        public bool IsNumber()
        {
            // A number is a BuiltIn operand that is not inverted. A negative one still counts,
            // while 1/2 stored as an inverted 2 or as a "/" node does not.
            return (this.type == MItemType.Operand && !this.inverse && this.origin == MItemOrigin.BuiltIn);
        }
        /// <summary>
        /// Преобразует значение в double
        /// </summary>
        /// <returns>Преобразованное значение Typenumber==Double</returns>
        public double ToNumber()
        {
            return Convert.ToDouble((this.Negative ? "-" : "") + this.text);
        }
        /// <summary>
        /// Находится ли в выражении переменная
        /// </summary>
        /// <returns></returns>
        public bool ContainsVariable()
        {
            // Проверяем не переменная ли это?
            if ((this.type == MItemType.Operand) && (this.origin != MItemOrigin.BuiltIn))
            {
                return true;
            }
            // Проверь, нет ли в детях?
            for (int i = 0; i < items.Length; i++)
            {
                // Recursion stops at the first variable found. Every UserDefined operand,
                // including "e", "i" and "∞", counts as a variable here.
                if (items[i].ContainsVariable())
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Строковое представление выражения
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Top-level rendering starts with no bracket request, this node's own text as the
            // parent operator, and its own inverse shown.
            return this.ToString(MItemBrackets.None, this.text, this.inverse);
        }

        /// <summary>
        /// Prefixes "1/" for an inverted node. Operator expressions are wrapped in invisible {}
        /// brackets first, so an inverted a+b prints as 1/{a+b}.
        /// </summary>
        private string DisplayInverse(string value, bool inverse, MItemType type)
        {
            if (inverse)
            {
                if (type == MItemType.Operator)
                {
                    return "1/" + this.SetBrackets(value, MItemBrackets.Invisible);
                }
                else
                {
                    return "1/" + value;
                }
            }
            return value;
        }
        /// <summary>
        /// Функция рекомендует какие скобки нужно ставить на показе в данном случае.
        /// </summary>
        /// <param name="value">Аргумент</param>
        /// <param name="Oper">Предыдущая операция</param>
        /// <param name="args">Аргумент посылки</param>
        /// <returns></returns>
        private MItemBrackets RecommendBrackets(MItem value, MItemBrackets Oper, string args)
        {
            // Oper is the bracket mode the parent asks for and args is the parent's operator text.
            // None means no brackets at all, whatever the child is.
            if (Oper == MItemBrackets.None)
            {
                return MItemBrackets.None;
            }
            else if (Oper == MItemBrackets.Invisible)
            {
                // Signed or inverted children always keep the requested brackets, for example -x
                // or 1/x inside a larger expression.
                if (value.negative || value.inverse)
                {
                    return MItemBrackets.Invisible;
                }
                // Operands, functions and operators whose Conversion.Priority lies in 8..10 need
                // no brackets, unless the parent is "^".
                if ((value.type == MItemType.Operand) ||
                    (value.type == MItemType.Function) ||
                    ((Conversion.Priority(value.Text) >= 8 && Conversion.Priority(value.Text) <= 10) && args != "^"))
                {
                    return MItemBrackets.None;
                }
                return MItemBrackets.Invisible;
            }
            else if (Oper == MItemBrackets.Visible)
            {
                // Same test as for invisible brackets, with one more case: a "/" node under a "/"
                // parent keeps its parentheses.
                if (value.negative || value.inverse)
                {
                    return MItemBrackets.Visible;
                }
                if ((value.type == MItemType.Operand) ||
                    (value.type == MItemType.Function) ||
                    (Conversion.Priority(value.Text) >= 8 && Conversion.Priority(value.Text) <= 10 && args != "^" && (args != "/" || value.Text != "/")))
                {
                    return MItemBrackets.None;
                }
                return MItemBrackets.Visible;
            }
            // Any other requested mode falls back to visible brackets.
            return MItemBrackets.Visible;
        }
        /// <summary>
        /// Renders this node recursively. Oper and OperTxt come from the parent, and DispInverse
        /// says whether this node's inverse is printed as a 1/ prefix.
        /// </summary>
        private string ToString(MItemBrackets Oper, string OperTxt, bool DispInverse)
        {
            string Answer = "";
            // Prefix for a negative node; the "0" operand leaves it out.
            string Minus = !this.negative ? "" : "-";
            switch (type)
            {
                case MItemType.Operator:
                    // ^
                    if (text == "^" && items.Length == 2)
                    {
                        // The base is rendered with a visible bracket request and the exponent
                        // with an invisible one, each showing its own inverse.
                        Answer = items[0].ToString(MItemBrackets.Visible, text, items[0].Inverse) + text +
                            items[1].ToString(MItemBrackets.Invisible, text, items[1].Inverse);
                    }
                    // +
                    else if (text == "+")
                    {
                        // The first term is printed as is, including its own minus if it has one.
                        Answer = items[0].ToString(MItemBrackets.None, text, items[0].Inverse);
                        // ЗАТЕМ отрицательные отнимаются а положительные складываются.
                        int num;
                        int i;
                        for (num = 1, i = this.Items.Length; num < i; num++)
                        {
                            // Negative later terms print as subtraction. The sign moves to the
                            // joining "-" and the term is printed from an unsigned copy, so a +
                            // (-b) prints as a-b.
                            if (items[num].Negative)
                            {
                                MItem tmpItem = new MItem(items[num]);
                                tmpItem.Negative = false;

                                Answer += "-" + tmpItem.ToString(MItemBrackets.Visible, "-", tmpItem.Inverse);
                            }
                            else
                            {
                                Answer += "+" + items[num].ToString(MItemBrackets.None, text, items[num].Inverse);
                            }
                        }

                        // ПОСТАНОВКА СКОБОК 
                        if (this.negative)
                        {
                            Answer = this.SetBrackets(Answer, MItemBrackets.Visible);
                        }
                    }
                    // *
                    else if (text == "*")
                    {
                        #region Separate to numerator and denominator
                        // The product is rendered as numerator/denominator, with factors sorted by
                        // GetNumeratorList and GetDenumeratorList according to their inverse
                        // flags.
                        string numerator = "";
                        string denominator = "";

                        // Формируем число
                        MItemList Num = this.GetNumeratorList();
                        // Формируем Знаменатель
                        MItemList Denom = this.GetDenumeratorList();

                        //**************************************************************************

                        // СКОБКИ
                        MItemBrackets tmpOper = MItemBrackets.None;
                        // Set once any operator factor has Conversion.Priority in 1..8; it then
                        // decides the brackets of later factors and of the whole numerator.
                        bool FlagBrackets1 = false;

                        if (Num.Count > 0)
                        {
                            for (int i = 0; i < Num.Count; i++)
                            {
                                if (Num[i].Type == MItemType.Operator)
                                {
                                    if (!FlagBrackets1)
                                    {
                                        int tmpPriority1 = Conversion.Priority(Num[i].Text);
                                        if (tmpPriority1 <= 8 && tmpPriority1 >= 1)
                                        {
                                            FlagBrackets1 = true;
                                        }
                                    }
                                    // A lone low-priority operator factor gets no brackets of its
                                    // own because the whole numerator is wrapped later. Otherwise
                                    // operator factors get visible brackets among several factors,
                                    // and invisible ones when a single factor stands over a
                                    // denominator.
                                    if (Num.Count == 1 && FlagBrackets1 != false)
                                    {
                                        tmpOper = MItemBrackets.None;
                                    }
                                    else
                                    {
                                        tmpOper = Num.Count > 1 ? MItemBrackets.Visible : (Denom.Count > 0 ? MItemBrackets.Invisible : MItemBrackets.None);
                                    }
                                }
                                else
                                {
                                    tmpOper = MItemBrackets.None;
                                }
                                // Factors are rendered with DispInverse false because the list
                                // builders cleared their inverse flags. Each is followed by the
                                // operator text, and the trailing one is trimmed afterwards.
                                numerator += Num[i].ToString(tmpOper, text, false) + text;
                            }
                            numerator = numerator.TrimEnd(new char[] { text[0] });
                        }
                        else
                        {
                            // When every factor is in the denominator the numerator prints as 1,
                            // so an inverted product of a and b gives 1/{a*b}.
                            numerator = "1";
                        }

                        #endregion
                        if (Denom.Count > 0)
                        {
                            // With a denominator present, a multi-factor or low-priority numerator
                            // is wrapped in invisible brackets so that the division applies to all
                            // of it.
                            if (Num.Count > 1 || FlagBrackets1)
                            {
                                numerator = this.SetBrackets(numerator, MItemBrackets.Invisible);
                            }
                        }

                        // Same low-priority flag, kept separately for the denominator factors.
                        bool FlagBrackets2 = false;
                        #region Separate to denominator
                        if (Denom.Count > 0)
                        {
                            for (int i = 0; i < Denom.Count; i++)
                            {
                                if (Denom[i].Type == MItemType.Operator)
                                {
                                    if (!FlagBrackets2)
                                    {
                                        int tmpPriority2 = Conversion.Priority(Denom[i].Text);
                                        if (tmpPriority2 <= 8 && tmpPriority2 >= 1)
                                        {
                                            FlagBrackets2 = true;
                                        }
                                    }
                                    if (Denom.Count == 1 && FlagBrackets2 != false)
                                    {
                                        tmpOper = MItemBrackets.None;
                                    }
                                    else
                                    {
                                        // Same rule as for the numerator, except that a single
                                        // operator factor in the denominator always gets invisible
                                        // brackets.
                                        tmpOper = Denom.Count > 1 ? MItemBrackets.Visible : MItemBrackets.Invisible;
                                    }
                                }
                                else
                                {
                                    tmpOper = MItemBrackets.None;
                                }
                                denominator += Denom[i].ToString(tmpOper, text, false) + text;
                            }
                            denominator = denominator.TrimEnd(new char[] { text[0] });
                        }
                        #endregion
                        // A denominator with several factors or a low-priority operator is
                        // wrapped, so 2*(1/x)*(1/y) prints as 2/{x*y}.
                        if (Denom.Count > 1 || FlagBrackets2)
                        {
                            denominator = this.SetBrackets(denominator, MItemBrackets.Invisible);
                        }

                        //**************************************************************************

                        // Формирование линии отделяющей проиведения от знаменателя
                        // перед скобками как признак, что скобки обязаны стоять.
                        if (Denom.Count == 0)
                        {
                            Answer += numerator;
                        }
                        else
                        {
                            Answer += numerator + "/" + denominator;
                        }

                        // ПОСТАНОВКА СКОБОК
                        if ((OperTxt == "/") || (OperTxt == "^"))
                        {
                            return this.SetBrackets(Minus + Answer, Oper);
                        }
                        else
                        {
                            return this.SetBrackets(Minus + Answer, this.RecommendBrackets(this, Oper, OperTxt));
                        }
                    }
                    // !
                    else if (text == "!")
                    {
                        // The operand of "!" is rendered on its own and parenthesised when it is
                        // an operator, giving (a+b)! but x!.
                        Answer = this.Items[0].ToString();
                        if (this.Items[0].Type == MItemType.Operator)
                        {
                            Answer = this.SetBrackets(Answer, MItemBrackets.Visible);
                        }
                        Answer += text;
                    }
                    else
                    {
                        // For other operators, one child means prefix form and two mean infix
                        // form, so the "/" node built by the string constructor prints here as
                        // a/b. Any other child count throws SSException.
                        if (this.Items.Length == 1)
                        {
                            Answer = text + items[0].ToString(MItemBrackets.Visible, text, items[0].Inverse);
                            // ПОСТАНОВКА СКОБОК
                            if (this.negative)
                            {
                                Answer = this.SetBrackets(Answer, MItemBrackets.Visible);
                            }
                        }
                        else if (this.Items.Length == 2)
                        {
                            Answer = items[0].ToString(MItemBrackets.Visible, text, items[0].Inverse) + text +
                                items[1].ToString(MItemBrackets.Visible, text, items[1].Inverse);
                            // ПОСТАНОВКА СКОБОК
                            if (this.negative)
                            {
                                Answer = this.SetBrackets(Answer, MItemBrackets.Visible);
                            }
                        }
                        else
                        {
                            throw new SSException(Error.ErrorNum6_UnknownError);
                        }
                    }
                    // Shared return for every operator branch except "*": the minus, then the
                    // optional 1/ prefix, then the brackets that RecommendBrackets picks for this
                    // node.
                    return this.SetBrackets(Minus + this.DisplayInverse(Answer, DispInverse, MItemType.Operator), this.RecommendBrackets(this, Oper, OperTxt));
                case MItemType.Function:
                    // Items[0] is read unconditionally, so a function node needs at least one
                    // argument; further arguments are joined with LangSelection.fun. The closing
                    // parenthesis is appended after DisplayInverse, so an inverted f(x) prints as
                    // 1/f(x).
                    Answer += text + "(" + items[0].ToString(MItemBrackets.None, text, items[0].Inverse);
                    // Добавляем остальные аргументы функции
                    int j = 1, jmax = this.Items.Length;
                    while (j < jmax)
                    {
                        Answer += LangSelection.fun + items[j].ToString(MItemBrackets.None, text, items[j].Inverse);
                        j++;
                    }
                    // ПОСТАНОВКА СКОБОК
                    return this.SetBrackets(Minus + this.DisplayInverse(Answer, DispInverse, MItemType.Function) + ")", this.RecommendBrackets(this, Oper, OperTxt));
                case MItemType.Bracket:
                    // A Bracket node always prints in parentheses with its minus inside, as in
                    // (-x), and passes its DispInverse down to its single child.
                    return this.SetBrackets(Minus + items[0].ToString(MItemBrackets.None, text, DispInverse), MItemBrackets.Visible);
                case MItemType.Operand:
                    // Zero prints with neither sign nor 1/ prefix, and one prints without 1/ since
                    // 1/1 is 1; other operands show both.
                    if (this.text == "0")
                    {
                        // ПОСТАНОВКА СКОБОК
                        return this.SetBrackets(this.text, this.RecommendBrackets(this, Oper, OperTxt));
                    }
                    else if (this.text == "1")
                    {
                        // ПОСТАНОВКА СКОБОК
                        return this.SetBrackets(Minus + this.text, this.RecommendBrackets(this, Oper, OperTxt));
                    }
                    else
                    {
                        // ПОСТАНОВКА СКОБОК
                        return this.SetBrackets(Minus + this.DisplayInverse(this.text, DispInverse, MItemType.Operand), this.RecommendBrackets(this, Oper, OperTxt));
                    }
                default:
                    // Undefined or any other type cannot be rendered.
                    throw new SSException(Error.ErrorNum6_UnknownError);
            }
        }

        /// <summary>
        /// Visible brackets are (), invisible ones are {}, and any other mode returns the text
        /// unchanged.
        /// </summary>
        private string SetBrackets(string value, MItemBrackets Brackets)
        {
            if (Brackets == MItemBrackets.Visible)
            {
                // (value)
                return "(" + value + ")";
            }
            else if (Brackets == MItemBrackets.Invisible)
            {
                // {value}
                return "{" + value + "}";
            }
            else
            {
                // value
                return value;
            }
        }
        #region Operators
        /// <summary>
        /// Подходит только для int
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static implicit operator MItem(int value)
        {
            // Goes through the string constructor: 5 becomes a BuiltIn operand "5", and -1 becomes
            // text "1" with Negative set.
            return new MItem(value.ToString());
        }
        /// <summary>
        /// Унарный минус
        /// </summary>
        /// <param name="c1">Выражение</param>
        /// <returns></returns>
        public static MItem operator -(MItem c1)
        {
            // Returns a copy with the sign flipped; c1 itself is not changed.
            return MItem.Create(c1.Items, c1.Text, c1.Type, c1.Origin, !c1.Negative, c1.Inverse);
        }
        /// <summary>
        /// Вычитание
        /// </summary>
        /// <param name="c1">левое выражение</param>
        /// <param name="c2">правое значение</param>
        /// <returns></returns>
        public static MItem operator -(MItem c1, MItem c2)
        {
            // Subtraction reuses addition with a negated copy of c2, so every rule below applies
            // to it too.
            return c1 + -c2;
        }
        /// <summary>
        /// Сложение
        /// </summary>
        /// <param name="c1">левое значение</param>
        /// <param name="c2">правое значение</param>
        /// <returns></returns>
        public static MItem operator +(MItem c1, MItem c2)
        {
            // Matrix operands go to the MMatrix overloads selected by the casts before any rule
            // below is tried.
            if (c1 is MMatrix && c2 is MMatrix)
            {
                return (MMatrix)c1 + (MMatrix)c2;
            }
            if (c1 is MMatrix)
            {
                return (MMatrix)c1 + c2;
            }
            if (c2 is MMatrix)
            {
                return c1 + (MMatrix)c2;
            }

            // ---------------------------------------
            #region Processing infinite value
            if (c1.Text == "∞" && c2.Text == "∞" &&
                c1.Type == c2.Type && c1.Type == MItemType.Operand)
            {
                // ∞ + ∞ with equal signs stays ∞ as a copy of c1, and ∞ - ∞ throws Divergence. If
                // either one is inverted, this block returns nothing and the general rules below
                // run.
                if (!c1.Inverse && !c2.Inverse)
                {
                    if (c1.Negative != c2.Negative)
                    {
                        throw new SSException(Error.ErrorNum11_Divergence);
                    }
                    return new MItem(c1);
                }
            }
            else
            {
                // A single infinite term: a plain ∞ absorbs the other term and keeps its own sign,
                // while an inverted ∞ counts as 0 and the other term is returned.
                if (c1.Text == "∞" && c1.Type == MItemType.Operand)
                {
                    if (!c1.Inverse)
                    {
                        return new MItem(new MItem[0], "∞", MItemType.Operand, MItemOrigin.UserDefined, c1.Negative, false);
                    }
                    // 1/∞ is 0, so the other term is the sum.
                    return new MItem(c2);
                }
                if (c2.Text == "∞" && c2.Type == MItemType.Operand)
                {
                    if (!c2.Inverse)
                    {
                        return new MItem(new MItem[0], "∞", MItemType.Operand, MItemOrigin.UserDefined, c2.Negative, false);
                    }
                    return new MItem(c1);
                }
            }
            #endregion
            // ---------------------------------------
            // Test of two same values with different signs
            if (c1.MathEqual(-c2))
            {
                // If the values on module are equal but have different signs - then the result = 0
                return (MItem)0;
            }

            // ---------------------------------------
            // Do not change with 0, just show value
            if (c1 == (MItem)0)
            {
                // The zero tests use ==, which matches any non-inverted item with text "0", signed
                // or not, and they return a copy of the other term.
                return new MItem(c2);
            }
            if (c2 == (MItem)0)
            {
                return new MItem(c1);
            }

            // ---------------------------------------
            // Known values stacks
            if (c1.IsNumber() && c2.IsNumber())
            {
                // Both terms are numbers, so their signed values are added. The result string goes
                // back through the string constructor: a leading minus becomes the Negative flag
                // and a separator makes a "/" node.
                return new MItem(ioman.MathMethods.NumberToString(c1.ToNumber() + c2.ToNumber()));
            }

            // ---------------------------------------
            // Formation of construction with / /
            if (c1.Text == "*" || c2.Text == "*" || c1.Inverse || c2.Inverse)
            {
                // Terms that are products or inverted may carry denominators; if either one has
                // any, both are brought to a common denominator.
                MItemList Denom1 = c1.GetDenumeratorList();
                MItemList Denom2 = c2.GetDenumeratorList();
                if (Denom1.Count != 0 || Denom2.Count != 0)
                {
                    MItemList Num1 = c1.GetNumeratorList();
                    MItemList Num2 = c2.GetNumeratorList();

                    // Приведение к общему знаменателю.
                    MItem RNum = (MItem)1;
                    MItem RNum2 = (MItem)1;
                    MItem RDenom = (MItem)1;
                    // Cross-multiplication: for a/b + c/d, Num1=[a], Denom1=[b], Num2=[c] and
                    // Denom2=[d], so RNum = a*d, RNum2 = c*b and RDenom = d*b, giving (a*d +
                    // c*b)/(d*b). Each product starts from 1, which operator * drops.
                    for (int i = 0; i < Num1.Count; i++)
                    {
                        RNum *= Num1[i];
                    }
                    for (int i = 0; i < Denom2.Count; i++)
                    {
                        RNum *= Denom2[i];
                        RDenom *= Denom2[i];
                    }
                    for (int i = 0; i < Num2.Count; i++)
                    {
                        RNum2 *= Num2[i];
                    }
                    for (int i = 0; i < Denom1.Count; i++)
                    {
                        RNum2 *= Denom1[i];
                        RDenom *= Denom1[i];
                    }

                    //*---*---*---*
                    RNum.Negative = c1.Negative ? !RNum.Negative : RNum.Negative;
                    // The list builders never carry a term's own sign, so each side's sign is
                    // reapplied by flipping its combined numerator. For -(1/x) + y, RNum stays 1
                    // and becomes -1.
                    RNum2.Negative = c2.Negative ? !RNum2.Negative : RNum2.Negative;

                    // The combined numerator goes back through +, and / then turns the division
                    // into a product with an inverted denominator.
                    return (RNum + RNum2) / RDenom;
                }
            }
            MItem Result;
            if (c1.Text == "+" && c2.Text == "+")
            {
                // Two sums with the same sign merge their children under c1's flags, so -(a+b) +
                // -(c+d) gives -(a+b+c+d).
                if (c1.Negative == c2.Negative)
                {
                    Result = new MItem(MItem.ItemsAddRange(c1.Items, c2.Items), c1.Text, c1.Type, c1.Origin, c1.Negative, c1.Inverse);
                }
                else
                {
                    // With different signs, the outer minus is pushed into each child of the
                    // negative sum and the result is a positive sum: (a+b) + -(c-d) gives a+b-c+d.
                    int i = 0;
                    MItem[] items = new MItem[c1.Items.Length + c2.Items.Length];

                    for (int num = 0; num < c1.Items.Length; num++, i++)
                    {
                        items[i] = new MItem(c1[num]);
                        if (c1.Negative)
                            items[i].Negative = !items[i].Negative;
                    }
                    for (int num2 = 0; num2 < c2.Items.Length; num2++, i++)
                    {
                        items[i] = new MItem(c2[num2]);
                        if (c2.Negative)
                            items[i].Negative = !items[i].Negative;
                    }

                    Result = MItem.Create(items, "+", MItemType.Operator, MItemOrigin.BuiltIn, false, false);
                }
            }
            else if (c1.Text == "+")
            {
                // One sum and one other term: the term is appended unsigned and made negative
                // exactly when its sign differs from the sum's, because the sum's own sign also
                // applies to it. So -(a+b) + c gives -(a+b-c).
                MItem Pos1 = c2.GetItemWithOptions(true, false);
                Result = new MItem(c1);
                if (c1.Negative == c2.Negative)
                {
                    Result.Items = MItem.ItemsAddRange(Result.Items, new MItem[] { Pos1 });
                }
                else
                {
                    Pos1.Negative = true;
                    Result.Items = MItem.ItemsAddRange(Result.Items, new MItem[] { Pos1 });
                }
            }
            else if (c2.Text == "+")
            {
                // Same as above with the sum on the right; the other term is appended after the
                // sum's children, so the term order changes.
                MItem Pos1 = c1.GetItemWithOptions(true, false);
                Result = new MItem(c2);
                if (c1.Negative == c2.Negative)
                {
                    Result.Items = MItem.ItemsAddRange(Result.Items, new MItem[] { Pos1 });
                }
                else
                {
                    Pos1.Negative = true;
                    Result.Items = MItem.ItemsAddRange(Result.Items, new MItem[] { Pos1 });
                }
            }
            else
            {
                // Two non-inverted functions with the same name and one argument each.
                if (!c1.Inverse && !c2.Inverse &&
                    c1.Text == c2.Text &&
                    c1.Items.Length == 1 && c2.Items.Length == 1 &&
                    c1.Type == MItemType.Function && c2.Type == MItemType.Function)
                {
                    // Logarithms combine into one: ln a + ln b = ln(a*b), ln a - ln b = ln(a/b),
                    // -ln a + ln b = ln(b/a), and -ln a - ln b = ln(1/(b*a)). The result carries
                    // no sign.
                    if (c1.Text == ioman.Function.Lg || c1.Text == ioman.Function.Ln) // Lg, Ln multiply
                    {
                        MItem tmpResult;
                        if (!c1.Negative && !c2.Negative)
                        {
                            tmpResult = c1.Items[0] * c2.Items[0];
                        }
                        else if (!c1.Negative && c2.Negative)
                        {
                            tmpResult = c1.Items[0] / c2.Items[0];
                        }
                        else if (c1.Negative && !c2.Negative)
                        {
                            tmpResult = c2.Items[0] / c1.Items[0];
                        }
                        else
                        {
                            tmpResult = (MItem)1 / (c2.Items[0] * c1.Items[0]);
                        }
                        return MItem.Create(new MItem[] { tmpResult }, c1.Text, c1.Type, c1.Origin, false, false);
                    }
                }

                // Remaining pairs, including functions other than these logarithms, are passed to
                // MMath.Factor.
                Result = MMath.Factor(c1, c2);
            }

            // Results built from sums or from MMath.Factor go through MMath.Factorization; the
            // earlier branches return without it.
            return MMath.Factorization(Result);
        }
        /// <summary>
        /// Умножение
        /// </summary>
        /// <param name="c1">левое выражение</param>
        /// <param name="c2">правое выражение</param>
        /// <returns></returns>
        public static MItem operator *(MItem c1, MItem c2)
        {
            // An inverted zero means 1/0 and is rejected before any other rule, including the
            // matrix and infinity cases.
            if ((c1.Inverse && c1.Text == "0") || (c2.Inverse && c2.Text == "0"))
            {
                throw new SSException(Error.ErrorNum57_DivisionByZero);
            }
            if (c1 is MMatrix && c2 is MMatrix)
            {
                return (MMatrix)c1 * (MMatrix)c2;
            }
            if (c1 is MMatrix)
            {
                return (MMatrix)c1 * c2;
            }
            if (c2 is MMatrix)
            {
                return c1 * (MMatrix)c2;
            }

            #region Processing infinite value
            if (c1.Text == "∞" && c2.Text == "∞" &&
                c1.Type == c2.Type && c1.Type == MItemType.Operand)
            {
                // ∞ * ∞ is ∞, negative when the signs differ; 1/∞ * 1/∞ is 0; and ∞ * 1/∞ throws
                // Divergence.
                if (!c1.Inverse && !c2.Inverse)
                {
                    return new MItem(c1.Items, c1.Text, c1.Type, c1.Origin, c1.Negative == c2.Negative ? false : true, false);
                }
                if (c1.Inverse && c2.Inverse)
                {
                    return (MItem)0;
                }
                if (c1.Inverse != c2.Inverse)
                {
                    throw new SSException(Error.ErrorNum11_Divergence);
                }
            }
            else
            {
                // With one infinite factor, a plain ∞ gives ∞ with the combined sign and an
                // inverted ∞ gives 0.
                if (c1.Text == "∞" && c1.Type == MItemType.Operand)
                {
                    if (!c1.Inverse)
                    {
                        return new MItem(new MItem[0], "∞", MItemType.Operand, MItemOrigin.UserDefined, c1.Negative == c2.Negative ? false : true, false);
                    }
                    return (MItem)0;
                }
                if (c2.Text == "∞" && c2.Type == MItemType.Operand)
                {
                    if (!c2.Inverse)
                    {
                        return new MItem(new MItem[0], "∞", MItemType.Operand, MItemOrigin.UserDefined, c1.Negative == c2.Negative ? false : true, false);
                    }
                    return (MItem)0;
                }
            }
            #endregion

            // The product is negative exactly when one factor is negative. The factors are then
            // handled as unsigned copies, and the sign is set once at the end.
            Boolean Negative = (!(c1.Negative == c2.Negative));
            MItem unsignedC1 = c1.GetItemWithOptions(true, false);
            MItem unsignedC2 = c2.GetItemWithOptions(true, false);

            #region Special simplifications
            // The zero test through == only matches a non-inverted "0", and inverted zeros have
            // already thrown above.
            if (unsignedC1 == (MItem)0 || unsignedC2 == (MItem)0)
            {
                return (MItem)0;
            }
            // Multiplying by a plain 1 returns the other unsigned copy with the combined sign. An
            // inverted 1 does not match, because == compares Inverse.
            if (unsignedC1 == (MItem)1)
            {
                // 1 * x = x
                unsignedC2.Negative = Negative;
                return unsignedC2;
            }
            if (unsignedC2 == (MItem)1)
            {
                // x * 1 = x
                unsignedC1.Negative = Negative;
                return unsignedC1;
            }
            // After this swap, if exactly one factor is inverted it is unsignedC2. So the branches
            // below only meet the pairs (plain, inverted), (plain, plain) and (inverted, inverted).
            if (unsignedC1.Inverse && !unsignedC2.Inverse)
            {
                MItem tmpItem = unsignedC2;
                unsignedC2 = unsignedC1;
                unsignedC1 = tmpItem;
            }
            #endregion
            MItem Result;
            // Plain times inverted: the result is a product holding both sides' factors, with the
            // inverted side's factors kept in the denominator.
            if (unsignedC1.Inverse == false && unsignedC2.Inverse)
            {
                MItemList TmpList;
                if (unsignedC1.Text == "*" && unsignedC2.Text == "*")
                {
                    // Both sides are products, so a*b * 1/(c*d) becomes the product
                    // a*b*(1/c)*(1/d).
                    TmpList = new MItemList(unsignedC1.Items.Length + unsignedC2.Items.Length);

                    int idx = 0;
                    for (int i = 0; i < unsignedC1.Items.Length; i++, idx++)
                    {
                        TmpList[idx] = unsignedC1[idx];
                    }
                    for (int i = 0; i < unsignedC2.Items.Length; i++, idx++)
                    {
                        TmpList[idx] = unsignedC2[i];
                        // unsignedC2 is always inverted in this branch, so every factor taken from
                        // it flips: 1/(a*b) joins the product as the factors 1/a and 1/b. These are
                        // children of copies made by GetItemWithOptions, so c2 itself is left
                        // untouched.
                        TmpList[idx].Inverse = unsignedC2.Inverse ? !TmpList[idx].Inverse : TmpList[idx].Inverse;
                    }
                }
                else if (unsignedC1.Text == "*")
                {
                    // Only the plain side is a product: its factors are kept and the inverted side
                    // is added whole as the last factor, so a*b * 1/c gives a*b*(1/c).
                    TmpList = new MItemList(unsignedC1.Items.Length + 1);

                    for (int i = 0; i < unsignedC1.Items.Length; i++)
                    {
                        TmpList[i] = unsignedC1[i];
                    }
                    TmpList[TmpList.Count - 1] = unsignedC2;
                }
                else if (unsignedC2.Text == "*")
                {
                    // Only the inverted side is a product: the plain factor comes first and each
                    // factor of the inverted product flips, so x * 1/(a*b) gives x*(1/a)*(1/b).
                    TmpList = new MItemList(unsignedC2.Items.Length + 1);

                    TmpList[0] = unsignedC1;
                    for (int i = 1; i < TmpList.Count; i++)
                    {
                        TmpList[i] = unsignedC2[i - 1];
                        TmpList[i].Inverse = unsignedC2.Inverse ? !TmpList[i].Inverse : TmpList[i].Inverse;
                    }
                }
                else
                {
                    // Two plain numbers are reduced in place. For 6 * 1/4, Num=6 and Denom=4 go to
                    // FractionReduction. unsignedC2 keeps its Inverse flag, so its new text is
                    // still read as a denominator.
                    if (unsignedC1.IsNumber() && (unsignedC2.GetItemWithOptions(false, true)).IsNumber())
                    {
                        double Num = unsignedC1.ToNumber();
                        double Denom = unsignedC2.GetItemWithOptions(false, true).ToNumber();

                        MMath.FractionReduction(ref Num, ref Denom);

                        // The reduced values overwrite the copies' texts directly, without
                        // reparsing, so their other flags stay as they were.
                        unsignedC1.text = MathMethods.NumberToString(Num);
                        unsignedC2.text = MathMethods.NumberToString(Denom);
                    }

                    // The pair is kept as a two-factor product with unsignedC2 still inverted, so
                    // a * 1/b prints as a/b.
                    TmpList = new MItemList(2);
                    TmpList[0] = unsignedC1;
                    TmpList[1] = unsignedC2;
                }
                // The product node itself is plain and unsigned; its sign is set below.
                Result = MItem.Create(TmpList.ToArray(), "*", MItemType.Operator, MItemOrigin.BuiltIn, false, false);
            }
            else if (unsignedC1.Inverse == false && unsignedC2.Inverse == false)
            {
                // Two plain numbers multiply directly. This uses c1 and c2 rather than the
                // unsigned copies, so the sign comes out of the numeric product, and this return
                // skips the simplifiers.
                if (unsignedC1.IsNumber() && unsignedC2.IsNumber())
                {
                    return new MItem(MathMethods.NumberToString(c1.ToNumber() * c2.ToNumber()));
                }
                // Products merge: both sides' factors join one product, or a lone factor is
                // appended after the product's own factors, whichever side it came from.
                if (unsignedC1.Text == "*" && unsignedC2.Text == "*")
                {
                    Result = new MItem(unsignedC1);
                    Result.Items = MItem.ItemsAddRange(Result.Items, unsignedC2.Items);
                }
                else if (unsignedC1.Text == "*")
                {
                    Result = new MItem(unsignedC1);
                    Result.Items = MItem.ItemsAddRange(Result.Items, new MItem[] { unsignedC2 });
                }
                else if (unsignedC2.Text == "*")
                {
                    Result = new MItem(unsignedC2);
                    Result.Items = MItem.ItemsAddRange(Result.Items, new MItem[] { unsignedC1 });
                }
                else
                {
                    Result = MItem.Create(new MItem[] { unsignedC1, unsignedC2 }, "*", MItemType.Operator, MItemOrigin.BuiltIn, false, false);
                }
            }
            else if (unsignedC1.Inverse && unsignedC2.Inverse)
            {
                // Both inverted: 1/a * 1/b is computed as the reciprocal of a*b, so 1/2 * 1/3
                // first gives 6 and is then flipped to 1/6.
                Result = unsignedC1.GetItemWithOptions(false, true) * unsignedC2.GetItemWithOptions(false, true);
                Result.Inverse = !Result.Inverse;
            }
            else
            {
                Result = MItem.Create(new MItem[] { unsignedC1, unsignedC2 }, "*", MItemType.Operator, MItemOrigin.BuiltIn, false, false);
            }
            // The combined sign overwrites whatever sign the branch produced, and then
            // MMath.NumberSimplifier and MMath.PowerSimp run on the product.
            Result.Negative = Negative;
            Result = MMath.NumberSimplifier(Result);
            return MMath.PowerSimp(Result);
        }
        /// <summary>
        /// Деление
        /// </summary>
        /// <param name="c1">левое выражение</param>
        /// <param name="c2">правое выражение</param>
        /// <returns></returns>
        public static MItem operator /(MItem c1, MItem c2)
        {
            // Only c2's inverse is ignored here, so both x/1 and x/(1/1) return a copy of x, while
            // x/(-1) goes on as a multiplication.
            if (c2.GetItemWithOptions(false, true) == (MItem)1)
            {
                return MItem.Create(c1);
            }
            #region Don't change if the dividend is 0
            // Any dividend whose text is "0" returns 0 before the divisor is looked at, so the
            // division-by-zero check in operator * is not reached for it.
            if (c1.Text == "0")
                return (MItem)0;
            #endregion
            #region EqualMathEqual Elements?
            // x/x = 1 uses MathEqual, so sums and products match regardless of term order, and
            // (a+b)/(b+a) gives 1.
            if (c1.MathEqual(c2))
            {
                // x / x = 1
                return (MItem)1;
            }
            #endregion
            // Division becomes multiplication by c2 with its inverse flag flipped: x/y is x *
            // (1/y), and x/(1/y) is x * y.
            return c1 * MItem.Create(c2.Items, c2.Text, c2.Type, c2.Origin, c2.Negative, !c2.Inverse);
        }
        /// <summary>
        /// Возведение
        /// </summary>
        /// <param name="c1">Основание</param>
        /// <param name="c2">Степень</param>
        /// <returns></returns>
        public static MItem operator ^(MItem c1, MItem c2)
        {
            // Only a matrix base with a non-matrix exponent goes to the MMatrix overload.
            if (c1 is MMatrix && !(c2 is MMatrix))
            {
                return (MMatrix)(c1) ^ c2;
            }

            #region Обработка бесконечных значений
            // For an exponent of ∞, a zero base gives 0 for plain ∞ and ∞ for inverted ∞. Any
            // other base gives ∞ for +∞, and 0 for -∞ or an inverted ∞.
            if (c2.Text == "∞" && c2.Type == MItemType.Operand)
            {
                if (c1 == (MItem)0)
                {
                    if (!c2.Inverse)
                        return (MItem)0;
                    return new MItem("∞");
                }
                if (!c2.Inverse)
                {
                    if (!c2.Negative)
                        return new MItem("∞");
                    return (MItem)0;
                }
                return (MItem)0;
            }
            else if (c1.Text == "∞" && c1.Type == MItemType.Operand)
            {
                // For a base of ∞, exponent 0 throws Divergence, a negative exponent gives 0, and
                // any other exponent returns a copy of the base.
                if (c2 == (MItem)0)
                {
                    throw new SSException(Error.ErrorNum11_Divergence);
                }
                if (c2.Negative)
                    return (MItem)0;
                return new MItem(c1);
            }
            #endregion

            // 0^0 throws Divergence and any other base to the power 0 gives 1; past this point a
            // zero base gives 0.
            if (c2 == (MItem)0)
            {
                if (c1 == (MItem)0)
                {
                    throw new SSException(Error.ErrorNum11_Divergence);
                }
                return (MItem)1;
            }
            if (c1 == (MItem)0)
                return (MItem)0;
            if (c2 == (MItem)1)
            {
                // A copy, as for division by 1: callers may change the flags of what they get.
                return MItem.Create(c1);
            }

            // A negative exponent becomes the reciprocal of the positive power, built through
            // operator /: x^(-2) is 1/(x^2).
            if (c2.Negative)
            {
                return (MItem)1 / (c1 ^ c2.GetItemWithOptions(true, false));
            }

            // Two numbers: Math.Pow works on the signed values and the result is reparsed by the
            // string constructor, so 2^3 gives 8.
            if (c1.IsNumber() && c2.IsNumber())
            {
                return new MItem(ioman.MathMethods.NumberToString(Math.Pow(c1.ToNumber(), c2.ToNumber())));
            }
            // An inverted number base: (1/2)^3 computes 2^3 = 8 and returns 8 with Inverse set,
            // meaning 1/8.
            if (c1.GetItemWithOptions(false, true).IsNumber() && c2.IsNumber())
            {
                MItem reciprocal = new MItem(ioman.MathMethods.NumberToString(Math.Pow(c1.GetItemWithOptions(false, true).ToNumber(), c2.ToNumber())));
                reciprocal.Inverse = !reciprocal.Inverse;
                return reciprocal;
            }

            // Мнимая единица дает циклические значения -1 1 -i i
            if (c1.Type == MItemType.Operand && c1.Text == "i" && c2.IsNumber())
            {
                // Integer exponents of i cycle with period 4. For n=2, 2/2=1 is odd, giving -1;
                // for n=3, (3+1)/2=2 is even, giving -i; for n=5, (5+1)/2=3 is odd, giving i.
                // Non-integer exponents fall through to the general power.
                double buffer = c2.ToNumber();

                if (buffer == (int)buffer)
                {
                    if (buffer % 2 == 0)
                    {
                        if ((buffer / 2) % 2 == 0)// 4 8 12
                        {
                            return (MItem)1;
                        }
                        else// 2 6 10
                        {
                            return (MItem)(-1);
                        }
                    }
                    else
                    {
                        if (((buffer + 1) / 2) % 2 == 0)// 3 7 11
                        {
                            return new MItem("-i");
                        }
                        else// 1 5 9
                        {
                            return new MItem("i");
                        }
                    }
                }
            }
            // в возведении в степень умножение эквивалентно возведению в степень по всем его компонентам.
            if (c1.text == "^" && !c1.Negative)
            {
                // (a^b)^c becomes a^(b*c), so (x^2)^3 gives x^6 once 2*3 folds to 6. An inverted
                // inner power flips the inverse flag of the result.
                MItem result = c1[0] ^ (c1[1] * c2);
                if (c1.Inverse)
                {
                    result.Inverse = !result.Inverse;
                }
                return result;
            }
            else if (c1.text == "*")
            {
                // Создание копии unsigned выражения с унифицированной основой
                MItem result = new MItem(c1);
                // A product is raised factor by factor. A minus on the product is first moved onto
                // its first factor, so (-(a*b))^2 is computed as (-a)^2 times b^2, and the
                // product's inverse flag stays on the copy.
                if (c1.Negative)
                {
                    result.Negative = false;
                    result[0].Negative = !result[0].Negative;
                }
                // Each factor is replaced by its own power, with the same c2 used as exponent for
                // every factor.
                for (int i = 0; i < c1.Items.Length; i++)
                {
                    result[i] = result[i] ^ c2;
                }
                return result;
            }
            // General case: a "^" node with an empty base slot, which the array constructor leaves
            // null, and a copy of c2 as exponent; the base is filled in below.
            MItem power = MItem.Create(new MItem[2] { null, c2 }, "^", MItemType.Operator, MItemOrigin.BuiltIn, false, false);
            // Для отрицательных оснований (не для всех одинаково обрабатывается)
            // Устанавливаем устойчивый знак.
            if (c1.Negative && c2.IsNumber())
            {
                // Negative base with a numeric exponent: the base is stored unsigned, and the
                // whole power is negative when the exponent leaves a nonzero remainder mod 2. So
                // (-x)^3 becomes -(x^3) and (-x)^2 becomes x^2.
                power[0] = c1.GetItemWithOptions(true, false);
                if (c2.ToNumber() % 2 != 0)
                {
                    power.Negative = true;
                }
            }
            // Обычный слючай.
            else
            {
                // The base slot holds c1 itself, not a copy, while power[1] is already a copy of
                // c2, so the edits to the exponent below do not touch c2.
                power[0] = c1;

                #region LG k*LN(x)=LN(x^k)
                if (power.Text == "^" &&
                        power[1].Type == MItemType.Operator &&
                        power[1].Text == "*")
                {
                    // Выделяем из перемножений значения типа k*LN(x)
                    for (int i = 0; i < power[1].Items.Length; i++)
                    {
                        // An exponent product that holds an inverted ln whose argument is
                        // MathEqual to the base is rewritten: the 1/ln(x) factor is removed and e
                        // is raised to what remains, since x^(k/ln(x)) equals e^k.
                        if (power[1][i].Inverse &&
                            power[1][i].Type == MItemType.Function &&
                            power[1][i].Text == ioman.Function.Ln &&
                            power[1][i][0].MathEqual(power[0]))
                        {
                            // The removed factor's sign moves onto the remaining product.
                            power[1].Negative = power[1][i].Negative ? !power[1].Negative : power[1].Negative;
                            power[1].Items = MItem.ItemsRemoveAt(power[1].Items, i);
                            // Two or more remaining factors stay a product; with one left, that
                            // factor alone becomes the exponent, so x^(3/ln(x)) gives e^3.
                            if (power[1].Items.Length >= 2)
                            {
                                power = (new MItem("e")) ^ power[1];
                            }
                            else
                            {
                                power = (new MItem("e")) ^ power[1][0];
                            }
                            break;
                        }
                    }
                }
                #endregion

                #region Изменения вида выражения типа e^(...*ln(x))->e^(ln(x^...)) и 10^(...*lg(x))->10^(lg(x^...))
                // Two passes: ch 0 handles base e with ln and ch 1 handles base 10 with lg. The
                // loop condition re-reads power.Text, so the loop stops once a rewrite leaves
                // something that is not a power.
                for (int ch = 0; power.Text == "^" && ch < 2; ch++)
                {
                    string baseText;
                    string logName;
                    if (ch == 0)
                    {
                        baseText = "e";
                        logName = ioman.Function.Ln;
                    }
                    else
                    {
                        baseText = "10";
                        logName = ioman.Function.Lg;
                    }
                    // Only a plain, unsigned, non-inverted base e or 10 with a non-inverted
                    // exponent qualifies.
                    if (!power[0].Negative &&
                        !power[0].Inverse &&
                        power[0].Type == MItemType.Operand &&
                        power[0].Text == baseText &&
                        !power[1].Inverse)
                    {
                        if (power[1].Items.Length == 1 &&
                            power[1].Type == MItemType.Function &&
                            power[1].Text == logName)
                        {
                            // e^ln(x) is x. With a negative exponent, e^(-ln(x)) is 1/x, so the
                            // argument's inverse flag is flipped; the argument is a child of the
                            // exponent copy held by power, so c2 is not changed.
                            bool Negative = power[1].Negative;
                            power = power[1][0];
                            if (Negative)
                            {
                                power.Inverse = !power.Inverse;
                            }
                        }
                        else if (power[1].Type == MItemType.Operator &&
                            power[1].Text == "*")
                        {
                            // In an exponent product, the first plain, one-argument log factor is
                            // taken out and its argument becomes the base: e^(2*ln(x)) gives x^2,
                            // and 10^(3*lg(y)) gives y^3.
                            for (int iter = 0; iter < power[1].Items.Length; iter++)
                            {
                                if (!power[1][iter].Inverse &&
                                    power[1][iter].Type == MItemType.Function &&
                                    power[1][iter].Text == logName && power[1][iter].Items.Length == 1)
                                {
                                    MItem tmpItem = power[1][iter][0];
                                    // The removed factor's sign moves onto the remaining product
                                    // before it becomes the exponent.
                                    power[1].Negative = power[1][iter].Negative ? !power[1].Negative : power[1].Negative;
                                    power[1].Items = MItem.ItemsRemoveAt(power[1].Items, iter);
                                    if (power[1].Items.Length >= 2)
                                    {
                                        power = tmpItem ^ power[1];
                                    }
                                    else
                                    {
                                        // The one factor left takes the product's sign.
                                        power = tmpItem ^ (power[1].Negative ? -power[1][0] : power[1][0]);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                #endregion
            }
            // The result may be the power node built here or whatever a rewrite above produced.
            return power;
        }
        /// <summary>
        /// Проверка на эквивалентность
        /// </summary>
        /// <param name="c1">Левое значение</param>
        /// <param name="c2">Правое значение</param>
        /// <returns></returns>
        public static bool operator ==(MItem c1, MItem c2)
        {
            // Structural, order-sensitive equality. Identical references are equal, and two nulls
            // count as identical.
            if (object.ReferenceEquals(c1, c2))
                return true;
            if (object.ReferenceEquals(c1, null) || object.ReferenceEquals(c2, null))
                return false;
            // Inverse is compared before the zero shortcut, so 0 equals -0 but not 1/0.
            if (c1.Inverse != c2.Inverse)
                return false;
            if (c1.Text == "0" && c2.Text == "0")
                return true;
            // Sign, origin, text, type and child count must all match; Brackets is not compared.
            if (c1.Items.Length != c2.Items.Length ||
               c1.Negative != c2.Negative ||
               c1.Origin != c2.Origin ||
               c1.Text != c2.Text ||
               c1.Type != c2.Type)
            {
                return false;
            }
            else
            {
                // Children are compared pairwise in order, so a+b and b+a differ here; MathEqual
                // is the test that ignores order.
                for (int i = 0, length = c1.Items.Length; i < length; i++)
                {
                    if (c1[i] != c2[i])
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Проверка на неэквивалентность
        /// </summary>
        /// <param name="c1">Левое выражение</param>
        /// <param name="c2">Правое выражение</param>
        /// <returns></returns>
        public static bool operator !=(MItem c1, MItem c2)
        {
            // Defined through == so the two operators always agree, including on nulls.
            return !(c1 == c2);
        }
        #endregion
    }
}
