using System;
using System.IO;

/// <summary>
/// Counts rising edges of its input line up to a maximum, then wraps back to zero on the next edge;
/// the saved line text is the marker followed by the counter name and maximum.
/// </summary>
class ELEM_CTC : ELEM_LEAF
{
    string name;
    string storeName;
    int max;

    /// <summary>
    /// Expects space-separated text with the counter name in the second field and the maximum in
    /// the third; any earlier field is ignored.
    /// </summary>
    public ELEM_CTC(PLC PlcOwner, String str) : base(PlcOwner)
    {
        string[] t = str.Split(' ');
        name = t[1];
        max = Convert.ToInt32(t[2]);
    }

    public override String Marker()
    {
        return "CTC";
    }

    public override void WriteToTextStream(StreamWriter sw, String Indent)
    {

        sw.WriteLine("{0} {1} {2} {3}", Indent, Marker(), name, max);
    }


    public override void CompilePass1(PLC_COMPILER Compiler)
    {
        // Allocates the bit that remembers last scan's input, so pass 2 can detect the off-to-on
        // edge.
        storeName = Compiler.AllocateBitOneShot(name);
        // Sizes the counter from the maximum: for example, max 200 gets an 8-bit variable and max
        // 1000 gets a 16-bit one.
        if (max < 256)
            Compiler.AllocateVar(name, 8);
        else
            Compiler.AllocateVar(name, 16);
    }

    public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
        Compiler.Begin(Marker(), String.Format("{0} max = {1}", name, max));
        // The three nested ifs fire only on a scan where the line is on but was off before; with
        // max 3 the count runs 0, 1, 2, 3, then resets to 0 on the next edge.
        Compiler.OutC(String.Format("if ( {0} ) // check rising edge : if ({1})", Compiler.GetBit(StateInOut), StateInOut));
        Compiler.OutC(String.Format("  if ( !{0} ) // if (!{1})", Compiler.GetBit(storeName), storeName));
        Compiler.OutC(String.Format("    if ( {0} <  {1}) // if ({2} < {1})", Compiler.VarSyntaxName(name), max, name));
        Compiler.OutC(String.Format("      {0}++; // {1}++", Compiler.VarSyntaxName(name), name));
        Compiler.OutC("    else ");
        Compiler.OutC(String.Format("      {0} = 0; // {1} = 0", Compiler.VarSyntaxName(name), name));
        // This runs on every scan, whatever the branches did, so the edge memory always holds the
        // current line state.
        Compiler.OutC(String.Format("{0}; // {1} = {2}", Compiler.AssignBit(storeName, Compiler.GetBit(StateInOut)), storeName, StateInOut));
        Compiler.End(Marker(), name);
    }

    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        Compiler.vmComment("");
        Compiler.vmComment(Marker() + " " + name);

        string labelEnd = Compiler.AllocateLabelOneShot("CTC_End");
        string bitStorage = Compiler.AllocateBitOneShot(name);

        // if (StateInOut) skip over;
        Compiler.vmSkipIfBitSet(StateInOut);
        Compiler.vmGoto(labelEnd);

        // if (!storeBit) skip over;
        Compiler.vmSkipIfBitClear(bitStorage);
        Compiler.vmGoto(labelEnd);

        // count up
        // CTC.count = CTC.count + 1
        Compiler.vmInc(name);

        Compiler.vmLoadA(name);
        Compiler.vmLoadB(max);
        Compiler.vmSub("", "up ?");
        Compiler.vmSkipIfFlagSet("GT");
        Compiler.vmClear(name, "restart from 0");

        // Both the jump paths and the counting path meet here, so the stored bit is refreshed on
        // every scan.
        Compiler.vmLabel(labelEnd);

        // bitStore = StateInOut
        Compiler.vmGetBit(StateInOut);
        Compiler.vmPutBit(bitStorage);
    }
}


/// <summary>
/// Passes the rung on for a single scan when its input turns on, using a stored bit that holds last
/// scan's input.
/// </summary>
class ELEM_ONE_SHOT_RISING : ELEM_LEAF
{
    String name;

    public ELEM_ONE_SHOT_RISING(PLC PlcOwner, String str) : base(PlcOwner)
    {
    }

    public override String Marker()
    {
        return "OSR";
    }

    public override void WriteToTextStream(StreamWriter sw, String Indent)
    {
        sw.WriteLine("{0} {1}", Indent, Marker());
    }

    public override void CompilePass1(PLC_COMPILER Compiler)
    {
        // The name is only assigned here, and WriteToTextStream writes the marker alone.
        name = Compiler.AllocateBitOneShot("$osr");
    }

    public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
        Compiler.Begin(Marker(), name);
        // The input is copied to $scratch first because the next line may clear StateInOut, and
        // the store bit must get the original input.
        Compiler.OutC(String.Format("{0}; // $scratch = {1}", Compiler.AssignBit("$scratch", Compiler.GetBit(StateInOut)), StateInOut));
        // The input was already on last scan when the store bit is set, so no pulse is given.
        Compiler.OutC(String.Format("if ( {0} ) {1}; // if ({2}) {3} = false",
                                 Compiler.GetBit(name), Compiler.ClearBit(StateInOut), name, StateInOut));
        // For example, with the input on for two scans: on the first, the store bit is clear and
        // the line passes; on the second, it is set and the line is cleared.
        Compiler.OutC(String.Format("{0}; // {1} = $scratch", Compiler.AssignBit(name, Compiler.GetBit("$scratch")), name));
        Compiler.End(Marker(), name);
    }

    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        String bitStore = Compiler.AllocateBitOneShot("StoreOSR");
        Compiler.vmComment("");
        Compiler.vmComment(Marker() + " " + bitStore);
        // The input is fetched before the possible clear, so vmPutBit stores the original input
        // rather than the one-shot output.
        Compiler.vmGetBit(StateInOut);
        Compiler.vmSkipIfBitClear(bitStore);
        Compiler.vmClearBit(StateInOut);
        Compiler.vmPutBit(bitStore);
    }
}


/// <summary>
/// Passes the rung on for a single scan when its input turns off, setting the line even though the
/// input itself is now off.
/// </summary>
class ELEM_ONE_SHOT_FALLING : ELEM_LEAF
{
    String name;

    public ELEM_ONE_SHOT_FALLING(PLC PlcOwner, String str) : base(PlcOwner)
    {
    }

    public override String Marker()
    {
        return "OSF";
    }

    public override void WriteToTextStream(StreamWriter sw, String Indent)
    {
        sw.WriteLine("{0} {1}", Indent, Marker());
    }

    public override void CompilePass1(PLC_COMPILER Compiler)
    {
        name = Compiler.AllocateBitOneShot("$osf");
    }

    public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
        Compiler.Begin(Marker(), name);
        Compiler.OutC(String.Format("{0}; // $scratch = {1}", Compiler.AssignBit("$scratch", Compiler.GetBit(StateInOut)), StateInOut));
        // Input off with the store bit set means a falling edge, so the line is forced on; input
        // off with the store bit clear leaves the line off.
        Compiler.OutC(String.Format("if ( !{0} ) {{ // if (!{1})", Compiler.GetBit(StateInOut), StateInOut));
        Compiler.OutC(String.Format("  if ( {0} ) {1}; // if({2}) {3} = true",
                                     Compiler.GetBit(name), Compiler.SetBit(StateInOut), name, StateInOut));
        // While the input is on, the output is forced off, so the element stays off during the
        // high phase.
        Compiler.OutC(" } else");
        Compiler.OutC(String.Format("{0}; // {1} = false", Compiler.ClearBit(StateInOut), StateInOut));
        // Uses $scratch because StateInOut may have been overwritten above; for example, with
        // input on then off, the second scan sets the line and stores false.
        Compiler.OutC(String.Format("{0}; // {1} = $scratch", Compiler.AssignBit(name, Compiler.GetBit("$scratch")), name));
        Compiler.End(Marker(), name);
    }

    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        String bitStore = Compiler.AllocateBitOneShot("StoreOSF");
        String labelNext = Compiler.AllocateLabelOneShot("OSF_Lbl");
        String labelEnd = Compiler.AllocateLabelOneShot("OSF_End");
        Compiler.vmComment("");
        Compiler.vmComment(Marker() + " " + bitStore);

        //// test our input bit; if set then jump
        Compiler.vmGetBit(StateInOut);
        Compiler.vmSkipIfBitClear(StateInOut);
        Compiler.vmGoto(labelNext);

        //// our input line is clear; if last time our line was set then we had a falling edge
        Compiler.vmSkipIfBitClear(bitStore, "line is clear");
        // Reached only when the input is clear and the stored bit is set.
        Compiler.vmSetBit(StateInOut);
        Compiler.vmGoto(labelEnd);

        //// our input line is set
        Compiler.vmLabel(labelNext);
        Compiler.vmClearBit(StateInOut, "line is set");

        Compiler.vmLabel(labelEnd);

        // store state of our input line
        Compiler.vmPutBit(bitStore);
    }
}

/// <summary>
/// Copies a value into a variable only on scans where the rung is on; the source may be a numeric
/// literal or a variable.
/// </summary>
class ELEM_MOVE : ELEM_LEAF
{
    String src;
    String dest;

    /// <summary>
    /// The second field is the destination and the third the source, the same order that
    /// WriteToTextStream writes back.
    /// </summary>
    public ELEM_MOVE(PLC PlcOwner, String str)
        : base(PlcOwner)
    {
        string[] t = str.Split(' ');
        dest = t[1];
        src = t[2];
    }

    public override String Marker()
    {
        return "MOVE";
    }

    public override void WriteToTextStream(StreamWriter sw, String Indent)
    {
        sw.WriteLine("{0} {1} {2} {3}", Indent, Marker(), dest, src);
    }


    public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
        Compiler.Begin(Marker(), String.Format("{0} = {1}", dest, src));

        // A numeric destination cannot be assigned to, so an error is reported and no C code is
        // emitted for the move.
        if (Module1.IsNumber(dest))
        {
            Console.WriteLine("*ERROR* {0}", Compiler.CompileError(String.Format("Move instruction: {0} not a valid destination.", dest)));
            return;
        }

        // Literals are placed in the C code unchanged, while names go through VarSyntaxName.
        if (Module1.IsNumber(src))
            Compiler.OutC(String.Format("if ( {0} ) {1} = {2};", Compiler.GetBit(StateInOut), Compiler.VarSyntaxName(dest), src));
        else
            Compiler.OutC(String.Format("if ( {0} ) {1} = {2};", Compiler.GetBit(StateInOut), Compiler.VarSyntaxName(dest), Compiler.VarSyntaxName(src)));
        Compiler.End(Marker(), "");
    }

    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        string labelNext = Compiler.AllocateLabelOneShot("MOVE_End");

        Compiler.vmComment("");
        Compiler.vmComment(Marker() + " " + dest + " = " + src);
        if (Module1.IsNumber(dest))
        {
            Compiler.vmError(String.Format("Move instruction: {0} not a valid destination.", dest));
            return;
        }

        //// if line is false; goto to next element
        Compiler.vmSkipIfBitSet(StateInOut);
        Compiler.vmGoto(labelNext);

        //// else line is true; move code to destination
        Compiler.vmLoadR(src);
        Compiler.vmStoreR(dest);

        Compiler.vmLabel(labelNext);
    }
}


/// <summary>
/// Compares two operands, each a numeric literal or a variable, and turns the rung off when they
/// differ; it can clear the line but never set it.
/// </summary>
class ELEM_EQU : ELEM_LEAF
{
    String op1;
    String op2;

    public ELEM_EQU(PLC PlcOwner, String str) : base(PlcOwner)
    {
        string[] t = str.Split(' ');
        op1 = t[1];
        op2 = t[2];
    }

    public override String Marker()
    {
        return "EQU";
    }

    public override void WriteToTextStream(StreamWriter sw, String Indent)
    {
        sw.WriteLine("{0} {1} {2} {3}", Indent, Marker(), op1, op2);
    }

    public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
        String lhs;
        String rhs;

        // Each operand is used literally if numeric, otherwise through VarSyntaxName, so "5" and
        // "count" can be mixed in either position.
        if (Module1.IsNumber(op1))
            lhs = op1;
        else
            lhs = Compiler.VarSyntaxName(op1);

        if (Module1.IsNumber(op2))
            rhs = op2;
        else
            rhs = Compiler.VarSyntaxName(op2);

		Compiler.Begin(Marker(), String.Format("{0} == {1}", lhs, rhs));
        // The line is cleared only if it was on and the operands differ; for example, 3 against 3
        // leaves it on, and 3 against 4 clears it.
        Compiler.OutC(String.Format("if ({0} && ( {1} != {2} )) {3};", Compiler.GetBit(StateInOut), lhs, rhs, Compiler.ClearBit(StateInOut)));
        Compiler.End(Marker(), "");
    }

    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        string labelNext = Compiler.AllocateLabelOneShot("EQU_End");
        Compiler.vmComment("");
        Compiler.vmComment(Marker() + " " + op1 + " == " + op2);

        //// if the line is off goto to next element (line will stay clear)
        Compiler.vmSkipIfBitSet(StateInOut);
        Compiler.vmGoto(labelNext);

        //// calculate if op1 = op2 [op1 - op2]
        Compiler.vmLoadA(op1);
        Compiler.vmLoadB(op2);
        // The subtraction result itself is not used; only the EQ flag it sets decides whether the
        // line survives.
        Compiler.vmSub("");
        //// if op1 - op2 != 0; then line is not equal
        Compiler.vmSkipIfFlagSet("EQ");
        // Skipped when EQ is set, so the line is cleared only when op1 minus op2 is nonzero.
        Compiler.vmClearBit(StateInOut);

        Compiler.vmLabel(labelNext);
    }
}
