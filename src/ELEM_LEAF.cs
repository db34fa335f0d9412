/*
 * Defines the leaf elements of a ladder rung: comment, open, short, contacts, coil and three
 * timers. Most are built from one space-split text line whose second word is a name and whose
 * later words are flags or a delay, and WriteToTextStream writes them back in the same layout.
 * Compilation runs in two passes. CompilePass1 reserves the bits and timer counters an element
 * uses. CompilePass2C or CompilePass2VM then emits code that reads and updates the rung's
 * power-flow bit named by StateInOut. A leaf turns power off by clearing that bit, passes it on by
 * leaving it alone, or copies it into its own output; the timers keep a count in a variable named
 * after them and compare it with Period(), which scales the stored delay by the PLC cycle time.
 */
using System;
using System.IO;

//-----------------------------------------------------------------------------
// Elements that constitute circuit blocks.
//-----------------------------------------------------------------------------
class ELEM_LEAF : ELEM
{
    public ELEM_LEAF(PLC PlcOwner) : base(PlcOwner)
    {
    }
}
/// <summary>
/// Holds a rung comment line as read; it overrides only the marker and the text output, and no
/// compile method.
/// </summary>
class ELEM_COMMENT : ELEM_LEAF
{
    /// <summary>
    /// The whole trimmed line, including the leading COMMENT marker, so writing it back needs no
    /// marker added.
    /// </summary>
    string comment;

    public ELEM_COMMENT(PLC PlcOwner, string str) : base(PlcOwner)
    {
        this.comment = str;
    }

    public override string Marker()
    {
        return "COMMENT";
    }

    /// <summary>
    /// Write our self to a LDMicro text file
    /// </summary>
    /// <param name="sw">Already opened file to write</param>
    /// <param name="Indent">Indentation for member of a list</param>
    public override void WriteToTextStream(StreamWriter sw, string Indent)
    {
        // mimic the original LDMicro indentation :
        // Indentation is passed by a rung object to each of its ELEM object
        // The stored line begins with the marker already.
        sw.WriteLine(Indent + this.comment);
    }
}

/// <summary>
/// An open circuit: power never flows through it, so both passes clear the rung bit
/// unconditionally. The constructor ignores the line text.
/// </summary>
class ELEM_OPEN : ELEM_LEAF
{
    public ELEM_OPEN(PLC PlcOwner, string str) : base(PlcOwner)
    {
    }

    public override string Marker()
    {
        return "OPEN";
    }

    public override void WriteToTextStream(StreamWriter sw, string Indent)
    {
        sw.WriteLine("{0} {1}", Indent, Marker());
    }
 
	public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
        Compiler.Begin(Marker(), "");
        Compiler.OutC(string.Format("{0}; // {1} = false", Compiler.ClearBit(StateInOut), StateInOut));
        Compiler.End(Marker(), "");
    }

    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        Compiler.vmComment("");
        Compiler.vmComment(Marker());
        Compiler.vmClearBit(StateInOut);
    }
}
/// <summary>
/// A closed wire: the rung bit passes through untouched, so the C pass writes only a placeholder
/// line and the VM pass only comments.
/// </summary>
class ELEM_SHORT : ELEM_LEAF
{
    public ELEM_SHORT(PLC PlcOwner, string str) : base(PlcOwner)
    {
    }

    public override string Marker()
    {
        return "SHORT";
    }

    public override void WriteToTextStream(StreamWriter sw, string Indent)
    {
        sw.WriteLine("{0} {1}", Indent, Marker());
    }

    public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
        Compiler.Begin(Marker(), "");
        Compiler.OutC("// do nothing...");
	    Compiler.End(Marker(), "");
    }

    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        Compiler.vmComment("");
        Compiler.vmComment(Marker());
    }
}

class ELEM_CONTACTS : ELEM_LEAF
{
    String name;
    bool negated;

    public ELEM_CONTACTS(PLC PlcOwner, string str) : base(PlcOwner)
    {
        // The line is "CONTACTS name flag": ss[1] is the bit name and ss[2] the flag; a line with
        // fewer than three words throws IndexOutOfRangeException here.
        String[] ss = str.Split(' ');
        name = ss[1];
        // Any flag containing "1" or the lowercase word "negated" marks normally-closed contacts,
        // so both the 1/0 form and the "negated"/"normal" form written below load back. For
        // example, "CONTACTS Xin 0" and "CONTACTS Xin normal" both give normally-open contacts.
        if (ss[2].Contains("1") || ss[2].Contains("negated"))
        {
            negated = true;
        }
        else
        {
            negated = false;
        }
    }

    public override string Marker()
    {
        return "CONTACTS";
    }

    public override void WriteToTextStream(StreamWriter sw, string Indent)
    {
        if (negated)
        {
            sw.WriteLine("{0} {1} {2} {3}", Indent, Marker(), name, "negated");
        }
        else
        {
            sw.WriteLine("{0} {1} {2} {3}", Indent, Marker(), name, "normal");
        }
    }

    /// <summary>
    /// Reserves the bit this contact reads, so pass 2 can refer to it by name.
    /// </summary>
    public override void CompilePass1(PLC_COMPILER Compiler)
    {
        Compiler.AllocateBit(name);
    }

	public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
        Compiler.Begin(Marker(), name);
        // A normally-closed contact cuts power when its bit is set, and a normally-open one when
        // its bit is clear. Power that is already off stays off, because this code only ever
        // clears StateInOut. For example, rung bit true and Xin false on normally-open contacts
        // gives false.
        if (negated)
        {
            Compiler.OutC(string.Format("if ( {0} ) {1}; // NC : if({2}) {3} = false", Compiler.GetBit(name), Compiler.ClearBit(StateInOut), name, StateInOut));
        }
        else
        {
            Compiler.OutC(string.Format("if ( !{0} ) {1}; // NO : if(!{2}) {3} = false", Compiler.GetBit(name), Compiler.ClearBit(StateInOut), name, StateInOut));
        }
        Compiler.End(Marker(), name);
    }

    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        Compiler.vmComment("");
        Compiler.vmComment(Marker() + " " + name);
        Compiler.AllocateBit(name);
        if (negated)
        {
            // Each skip drops only the following vmClearBit. For normally-closed contacts the
            // clear is skipped while the bit is clear, and for normally-open contacts while it is
            // set, matching the C branch.
            Compiler.vmSkipIfBitClear(name);
        }
        else
        {
            Compiler.vmSkipIfBitSet(name);
        }
        Compiler.vmClearBit(StateInOut);
    }
}

class ELEM_COIL : ELEM_LEAF
{
    String name;
    bool negated, setOnly, resetOnly;

    //-----------------------------------------------------------------------------
    // Construct a new coil in the circuit. Coils can be negated, set-only (i.e.
    // can only set a bit, never reset), or reset-only.
    //-----------------------------------------------------------------------------
    public ELEM_COIL(PLC PlcOwner, string str) : base(PlcOwner)
    {
        // Layout is "COIL name negated setOnly resetOnly". Each flag word is true if it contains
        // "1" or, ignoring case, its own keyword, so the 1/0 form written by WriteToTextStream
        // loads back unchanged. Missing flag words throw IndexOutOfRangeException.
        String[] ss = str.Split(' ');
        name = ss[1];
        if (ss[2].Contains("1") || ss[2].IndexOf("negated", StringComparison.InvariantCultureIgnoreCase) >= 0)
        {
            negated = true;
        }
        else
        {
            negated = false;
        }
        if (ss[3].Contains("1") || ss[3].IndexOf("setOnly", StringComparison.InvariantCultureIgnoreCase) >= 0)
        {
            setOnly = true;
        }
        else
        {
            setOnly = false;
        }
        if (ss[4].Contains("1") || ss[4].IndexOf("resetOnly", StringComparison.InvariantCultureIgnoreCase) >= 0)
        {
            resetOnly = true;
        }
        else
        {
            resetOnly = false;
        }
    }

    public override string Marker()
    {
        return "COIL";
    }

    public override void WriteToTextStream(StreamWriter sw, string Indent)
    {
        // emit 1 or 0 instead of true and false
        sw.WriteLine("{0} {1} {2} {3} {4} {5}",
                    Indent, Marker(), name, this.negated ? 1 : 0, this.setOnly ? 1 : 0, this.resetOnly ? 1 : 0);
    }

    public override void CompilePass1(PLC_COMPILER Compiler)
    {
        Compiler.AllocateBit(name);
    }

    public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
        Compiler.Begin(Marker(), name);
        // Flags are tested in the order negated, setOnly, resetOnly, so if a line sets more than
        // one, only the first takes effect. A plain coil copies the rung bit. Set-only and
        // reset-only change the coil only while the rung bit is true and otherwise leave it as it
        // was. StateInOut is never modified, so later elements see the same power.
        if (negated)
        {
            Compiler.OutC(string.Format("if ( {0} ) // Negated Coil : if({1})", Compiler.GetBit(StateInOut), StateInOut));
            Compiler.OutC(string.Format("  {0}; // {1} = false", Compiler.ClearBit(name), name));
            Compiler.OutC("else");
            Compiler.OutC(string.Format("  {0}; // {1} = true", Compiler.SetBit(name), name));
        }
        else if (setOnly)
        {
            Compiler.OutC(string.Format("if ( {0} ) {1}; // SetOnly Coil : if ({2}) {3} = true",
                Compiler.GetBit(StateInOut), Compiler.SetBit(name), StateInOut, name));
        }
        else if (resetOnly)
        {
            Compiler.OutC(string.Format("if ( {0} ) {1}; // ResetOnly Coil : if ({2}) {3} = false",
                Compiler.GetBit(StateInOut), Compiler.ClearBit(name), StateInOut, name));
        }
        else
        {
            Compiler.OutC(string.Format("{0}; // {1} = {2}", Compiler.AssignBit(name, Compiler.GetBit(StateInOut)), name, StateInOut));
        }
        Compiler.End(Marker(), name);
    }

    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        Compiler.vmComment("");
        Compiler.vmComment(Marker() + " " + name);
        Compiler.AllocateBit(name);
        if (negated)
        {
            // Builds the inverted value in $Bit: it starts false and is set unless the rung bit is
            // set, and vmPutBit then copies $Bit to the coil. For example, rung bit true skips the
            // vmSetBit, so the coil gets false.
            Compiler.vmClearBit("$Bit", "set $Bit used by GetBit/PutBit");
            Compiler.vmSkipIfBitSet(StateInOut);
            Compiler.vmSetBit("$Bit");
            Compiler.vmPutBit(name);
        }
        else if (setOnly)
        {
            // The skip removes the single following set instruction (or, in the next branch, the
            // clear) when the rung bit is clear, leaving the coil untouched.
            Compiler.vmSkipIfBitClear(StateInOut);
            Compiler.vmSetBit(name, "set only");
        }
        else if (resetOnly)
        {
            Compiler.vmSkipIfBitClear(StateInOut);
            Compiler.vmClearBit(name, "reset only");
        }
        else
        {
            // vmGetBit and vmPutBit move the value through the $Bit register, copying the rung bit
            // into the coil.
            Compiler.vmGetBit(StateInOut);
            Compiler.vmPutBit(name);
        }
    }
}

/// <summary>
/// Base of the timers: it parses "MARKER name delay" and sizes the counter variable; it overrides
/// no pass-2 method itself.
/// </summary>
class ELEM_TIMER : ELEM_LEAF
{
    public String name;
    public int delay; // microseconds

    public ELEM_TIMER(PLC PlcOwner, string str) : base(PlcOwner)
    {
        String[] ss = str.Split(' ');
        name = ss[1];
        // Convert.ToInt32 throws FormatException on a non-numeric delay, and a missing delay word
        // throws IndexOutOfRangeException.
        delay = Convert.ToInt32(ss[2]);
    }

    //-----------------------------------------------------------------------------
    // Calculate the timer period in terms of our internal timebase. This depends
    // on the target micro's cycle time. So e.g. if the PLC cycle time is 10 ms
    // and we want a 15 ms timer, that will be a period of 1 (integer division).
    //-----------------------------------------------------------------------------
    public int Period()
    {
        int Period;
        // Integer division truncates: delay 50000 with CycleTime() 10000 gives 5, and 9999 with
        // 10000 gives 0. A zero cycle time yields 0 instead of dividing by zero.
        if (plc.CycleTime() != 0)
        {
            Period = delay / plc.CycleTime();
        }
        else Period = 0;
        return Period;
    }

    public override string Marker()
    {
        return "TIMER";
    }

    public override void WriteToTextStream(StreamWriter sw, string Indent)
    {
        sw.WriteLine("{0} {1} {2} {3}", Indent, Marker(), name, delay);
    }

    public override void CompilePass1(PLC_COMPILER Compiler)
    {
		// The counter gets 8 bits when the period is below 256, else 16; for example, period 255
		// gets 8 bits and period 300 gets 16. Period() reads the cycle time at this moment, so
		// that must already hold its final value when pass 1 runs.
		if (Period() < 256)
		{
            Compiler.AllocateVar(name, 8);
		}
		else
		{
            Compiler.AllocateVar(name, 16);
		}
    }
}

//-----------------------------------------------------------------------------
// Construct a new ELEM_RTO in the circuit.
//-----------------------------------------------------------------------------
class ELEM_RTO : ELEM_TIMER
{

    public ELEM_RTO(PLC PlcOwner, string str) : base(PlcOwner, str)
    {
        String[] ss = str.Split(' ');
        this.name = ss[1];
        this.delay = Convert.ToInt32( ss[2] );
    }

    public override string Marker()
    {
        return "RTO";
    }

	public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
        Compiler.Begin(Marker(), string.Format("{0} delay={1} period={2}", name, delay, Period()));
        // Retentive: while the count is below the period, it grows by plcTimerTicks only while the
        // rung bit is true, and the output is forced off; once the count reaches the period, the
        // output turns on. The count is never reset here, so true cycles separated by false ones
        // still add up. For example, with period 5 and one tick per cycle, five true executions
        // bring the count to 5, and the next execution sets the output.
        Compiler.OutC(string.Format("if ( {0} < {1} ) {{ // if ({2} < {1})", Compiler.VarSyntaxName(name), Period(), name));
        Compiler.OutC(string.Format("  if ( {0} ) {1} = {1} + plcTimerTicks; // if({2}) {3} = {3}+plcTimerTicks", Compiler.GetBit(StateInOut), Compiler.VarSyntaxName(name), StateInOut, name));
        Compiler.OutC(string.Format("  {0}; // {1} = false", Compiler.ClearBit(StateInOut), StateInOut));
        Compiler.OutC("} else");
        Compiler.OutC(string.Format("  {0}; // {1} = true", Compiler.SetBit(StateInOut), StateInOut));
        Compiler.End(Marker(), name);
    }

    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        // Two labels are allocated for the jumps below: one for the elapsed branch and one for the
        // common end.
        String l_rto_elapsed = Compiler.AllocateLabelOneShot("RTO_Elapsed");
        String l_rto_end = Compiler.AllocateLabelOneShot("RTO_End");
        
        Compiler.vmComment("");
        Compiler.vmComment(Marker() + string.Format(" {0} delay={1} period={2}", name, delay, Period()));
        Compiler.vmLoadA(name);
        Compiler.vmLoadB(Period());
        // Subtracts the period from the count so the following flag test can tell whether the time
        // has run out. The not-elapsed path increments with vmIncTmr only when the rung bit is
        // set, then clears the rung bit.
        Compiler.vmSub("", String.Format("{0} - {1}", name, Period()));
        Compiler.vmSkipIfFlagSet("LEZ", "is elapsed ?");
        Compiler.vmGoto(l_rto_elapsed, "yes");
        Compiler.vmSkipIfBitClear(StateInOut, "not elapsed");
        Compiler.vmIncTmr(name);
        Compiler.vmClearBit(StateInOut);
        Compiler.vmGoto(l_rto_end);
        Compiler.vmLabel(l_rto_elapsed);
        Compiler.vmSetBit(StateInOut, "elapsed, turn ON");
        Compiler.vmLabel(l_rto_end);
    }
}

//-----------------------------------------------------------------------------
// Construct a new ELEM_TON in the circuit.
//-----------------------------------------------------------------------------
class ELEM_TON : ELEM_TIMER
{

    public ELEM_TON(PLC PlcOwner, string str) : base(PlcOwner, str)
    {
        String[] ss = str.Split(' ');
        name = ss[1];
        delay = Convert.ToInt32(ss[2]);
    }

    public override string Marker()
    {
        return "TON";
    }

	public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
        Compiler.Begin(Marker(), string.Format("{0} delay={1} period={2}", name, delay, Period()));
        // On delay: while the rung bit is true, the count climbs by plcTimerTicks and the output
        // is held off until the count reaches the period, after which the true input passes
        // through. A false input resets the count to 0 and leaves the output false. For example,
        // with period 3 and one tick per cycle, executions one to three output false, and the
        // fourth lets the true input through.
        Compiler.OutC(string.Format("if ( {0} ) {{ // if ({1})", Compiler.GetBit(StateInOut), StateInOut));
        Compiler.OutC(string.Format("  if ( {0} < {1} ) {{ // if ({2} < {1})", Compiler.VarSyntaxName(name), Period(), name));
        Compiler.OutC(string.Format("    {0} = {0} + plcTimerTicks; // {1} = {1} + plcTimerTicks", Compiler.VarSyntaxName(name), name));
        Compiler.OutC(string.Format("    {0}; // {1} = false", Compiler.ClearBit(StateInOut), StateInOut));
        Compiler.OutC("  }");
        Compiler.OutC("} else");
        Compiler.OutC(string.Format("  {0} = 0; // {1} = 0", Compiler.VarSyntaxName(name), name));
        Compiler.End(Marker(), name);
    }

    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        String l_ton_lbl = Compiler.AllocateLabelOneShot("TON_Lbl");
        String l_ton_end = Compiler.AllocateLabelOneShot("TON_End");

        Compiler.vmComment("");
        Compiler.vmComment(Marker() + String.Format(" {0} delay={1} period={2}", name, delay, Period()));
        // A clear rung bit jumps to l_ton_lbl, where the count is cleared; a set rung bit falls
        // through to the compare-and-count block.
        Compiler.vmSkipIfBitSet(StateInOut);
        Compiler.vmGoto(l_ton_lbl);
        Compiler.vmLoadA(name);
        Compiler.vmLoadB(Period());
        Compiler.vmSub("");
        Compiler.vmSkipIfFlagSet("GE");
        Compiler.vmGoto(l_ton_end);
        Compiler.vmInc(name);
        Compiler.vmClearBit(StateInOut);
        Compiler.vmGoto(l_ton_end);
        Compiler.vmLabel(l_ton_lbl);
        Compiler.vmClear(name);
        Compiler.vmLabel(l_ton_end);
    }
}

//-----------------------------------------------------------------------------
// Construct a new TOF (Timer OFF delay) in the circuit.
//-----------------------------------------------------------------------------
class ELEM_TOF : ELEM_TIMER
{
	/// <summary>
	/// Name of a bit that marks whether this timer has run at least once; it is built from the
	/// timer name with a leading $, so each TOF gets its own.
	/// </summary>
	public string antiGlitchName;

	public ELEM_TOF(PLC PlcOwner, string str) : base(PlcOwner, str)
    {
        String[] ss = str.Split(' ');
        name = ss[1];
        delay = Convert.ToInt32(ss[2]);
		antiGlitchName = "$" + name + "_antiglitch";
    }

    public override string Marker()
    {
        return "TOF";
    }

    public override void CompilePass1(PLC_COMPILER Compiler)
    {
        // The base reserves the counter variable; the extra bit must also be reserved before pass
        // 2 reads it.
        base.CompilePass1(Compiler);
        Compiler.AllocateBit(antiGlitchName);
    }
    
	public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
        Compiler.Begin(Marker(), string.Format("{0} delay={1} period={2}", name, delay, Period()));
        // First TOF execution we reset the peripheral a la LDMicro
        Compiler.OutC(string.Format("if ( !{0} ) {1} = {2}; // if (!{3}) {4} = {2}", Compiler.GetBit(antiGlitchName), Compiler.VarSyntaxName(name), Period(), antiGlitchName, name));
        Compiler.OutC(string.Format("{0}; // {1} = true", Compiler.SetBit(antiGlitchName), antiGlitchName));
        // Off delay: a true input passes through and zeroes the count. After the input drops, the
        // output is forced on until the count climbs to the period. The count is preloaded to
        // Period() while the bit is clear, so a false input at start gives no pulse. For example,
        // with period 2 and one tick per cycle, after the input falls the output stays true for
        // two executions, then goes false.
        Compiler.OutC(string.Format("if ( !{0} ) {{ // if(!{1})", Compiler.GetBit(StateInOut), StateInOut));
        Compiler.OutC(string.Format("  if ( {0} < {1} ) {{ // if ({2} < {1})", Compiler.VarSyntaxName(name), Period(), name));
        Compiler.OutC(string.Format("    {0} = {0} + plcTimerTicks; // {1} = {1}+plcTimerTicks", Compiler.VarSyntaxName(name), name));
        Compiler.OutC(string.Format("    {0}; // {1} = true", Compiler.SetBit(StateInOut), StateInOut));
        Compiler.OutC("  }");
        Compiler.OutC("} else");
        Compiler.OutC(string.Format("  {0} = 0; // {1} = 0", Compiler.VarSyntaxName(name), name));
        Compiler.End(Marker(), name);
    }

    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        Compiler.vmComment("");
        Compiler.vmComment(Marker() + String.Format(" {0} delay={1} period={2}", name, delay, Period()));
        String l_tof_lbl = Compiler.AllocateLabelOneShot("TOF_Lbl");
        String l_tof_end = Compiler.AllocateLabelOneShot("TOF_End");
	    Compiler.AllocateBit(antiGlitchName);
        Compiler.vmWarning("replace antiGlitch with vmInitVar()");
        // While the bit is clear, the goto is skipped and the count is loaded with Period()
        // through the R register; once the bit is set, the jump bypasses that preload.
        Compiler.vmSkipIfBitClear(antiGlitchName);
        Compiler.vmGoto(l_tof_lbl);
        Compiler.vmLoadR(Period());
        Compiler.vmStoreR(name);
        Compiler.vmLabel(l_tof_lbl);
        Compiler.vmSetBit(antiGlitchName);
        // A true input clears the count, then skips the counting and jumps to the end.
        Compiler.vmSkipIfBitClear(StateInOut);
        Compiler.vmClear(name);
        Compiler.vmSkipIfBitClear(StateInOut);
        Compiler.vmGoto(l_tof_end);
        Compiler.vmLoadA(name);
        Compiler.vmLoadB(Period());
        Compiler.vmSub("");
        Compiler.vmSkipIfFlagSet("LE");
        Compiler.vmGoto(l_tof_end);
        Compiler.vmInc(name);
        Compiler.vmSetBit(StateInOut);
        Compiler.vmLabel(l_tof_end);
    }
}
