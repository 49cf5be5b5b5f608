/*
 * Builds MItem expression trees, either from a string or from a sequence of Terms already in
 * postfix order, and turns an MItem back into text. For strings, the nested class hooks into the
 * Conversion base, which drives the parsing. Operands go onto the result stack. Operators,
 * functions and brackets wait on the operator stack until they are popped into tree nodes.
 */
using System;using System.Collections;
namespace TalviMex.Math.Symbolic
{
  public class Converter {
    class StringToMItem:TalviMex.Manager.Conversion {
      protected override void PushOperand(ref String value) {
        result.Push(new MItem(value));
      }
      /// <summary>
      /// The empty child array only records how many operands the node takes. Functions and
      /// brackets start at one.
      /// </summary>
      protected override void PushOperator(ref String value,int child) {
        stack.Push(new MItem(new MItem[child],value,TalviMex.Manager.TermType.OPR,TalviMex.Manager.TermOrigin.SIMPLE,false,false));
      }
      protected override void PushFunction(ref String value) {
        stack.Push(new MItem(new MItem[1],value,TalviMex.Manager.TermType.FUN,TalviMex.Manager.TermOrigin.USER_DEFINED,false,false));
      }
      protected override void PushBracket(ref String value) {
        stack.Push(new MItem(new MItem[1],value,TalviMex.Manager.TermType.SBR,TalviMex.Manager.TermOrigin.SIMPLE,false,false));
      }
      protected override void PushFromStack() {
        MItem item=(MItem)stack.Pop();
        MItem top=(stack.Count>0) ? (MItem)stack.Peek() : null;
        if(item.Type==TalviMex.Manager.TermType.SBR && stack.Count>0 && top.Type==TalviMex.Manager.TermType.FUN) {
          // Grows the function's argument slots to the count popped from stk. For example, one
          // slot with a popped count of 3 adds 2 slots, giving 3.
          top.Items=MItem.ItemsAddRange(top.Items,new MItem[(int)stk.Pop()-top.Items.Length]);
        }
        if(item.Type==TalviMex.Manager.TermType.FUN || item.Type==TalviMex.Manager.TermType.OPR) {
          MItem[] args=new MItem[item.Items.Length];
          // Filling from the end means the operand popped last becomes the first argument, which
          // keeps left-to-right order.
          for(int i=args.Length-1;i>=0;i--) {
            args[i]=(MItem)result.Pop();
          }
          result.Push(MItem.Create(args,item.Text,item.Type,item.Origin,false,false));
        }
        // Brackets become no node. Priority falls back to 0 once the operator stack is empty.
        prior=(stack.Count>0) ? TalviMex.Manager.Conversion.Priority(top.Text) : 0;
      }
      public static MItem Parse(String value) {
        // The finished tree is on top of the stack that ToPostfix returns.
        return (MItem)new StringToMItem().ToPostfix(ref value).Pop();
      }
    }
    public static MItem ToMItem(String value) {
      return StringToMItem.Parse(value);
    }
    public static MItem ToMItem(TalviMex.Manager.Term[] value) {
      Stack postfix=new Stack();
      for(int i=0;i<value.Length;i++) {
        MItem[] item=new MItem[value[i].ChildCount];
        // Each term takes its ChildCount operands from the stack, again filling from the end to
        // keep order.
        for(int j=item.Length-1;j>=0;j--) {
          item[j]=(MItem)postfix.Pop();
        }
        switch(value[i].Type) {
          case TalviMex.Manager.TermType.SEPARATOR:
            postfix.Push(new MItem(TalviMex.Manager.MathMethods.SetSystemSeparator(value[i].Text)));
            break;
          case TalviMex.Manager.TermType.OPR:
            postfix.Push(MItem.Create(item,value[i].Text,TalviMex.Manager.TermType.OPR,TalviMex.Manager.TermOrigin.SIMPLE,false,false));
            break;
          case TalviMex.Manager.TermType.FUN:
            postfix.Push(MItem.Create(item,value[i].Text,TalviMex.Manager.TermType.FUN,TalviMex.Manager.TermOrigin.USER_DEFINED,false,false));
            break;
          // A bracket adds no node and passes its first child through, so it needs at least one
          // child.
          case TalviMex.Manager.TermType.SBR:
            postfix.Push(item[0]);
            break;
        }
      }
      return (MItem)postfix.Pop();
    }
    public static string ToString(MItem value) {
      return value.ToString();
    }
  }
}
