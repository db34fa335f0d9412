/*
 * Builds the tree of rungs from the text program and compiles it. ELEM_PROGRAM reads RUNG blocks.
 * ELEM_RUNG reads element lines until END, recursing into SERIES and PARALLEL blocks that reuse
 * the same loader, and creates one leaf per recognised line. In pass 2, a rung copies its input
 * into $rung_top, a series passes one bit through its elements in turn, and a parallel block runs
 * each branch on a fresh copy of its input and ORs the results. The C output of ELEM_PROGRAM runs
 * these rungs one per call of the generated plcTask.
 */
using System;
using System.IO;

class ELEM_RUNG : ELEM_LIST
{
    public ELEM_RUNG(PLC PlcOwner) : base(PlcOwner) { }

    public override string Marker()
    {
        return "RUNG";
    }

    /// <summary>
    /// Reads until a line reading END or the end of the stream. LineCounter is passed by reference
    /// so nested blocks keep one running count. Lines are trimmed first, so indentation written by
    /// WriteToTextStream is ignored.
    /// </summary>
    public override void LoadFromTextStream(StreamReader sr, ref int LineCounter)
    {
        String line;
        ELEM_LIST elem;

        while (true)
        {
            line = sr.ReadLine();
            if (line == null) break;
            LineCounter++;
            line = line.Trim();

            if (line.CompareTo("END") == 0) break;
            // A nested block consumes its own lines up to its matching END before this loop
            // continues.
            if (line.CompareTo("PARALLEL") == 0)
            {
                elem = new ELEM_PARALLEL(plc);
                elem.LoadFromTextStream(sr, ref LineCounter);
                Add(elem);
            }
            else if (line.CompareTo("SERIES") == 0)
            {
                elem = new ELEM_SERIES(plc);
                elem.LoadFromTextStream(sr, ref LineCounter);
                Add(elem);
            }
            else if (line.StartsWith("COMMENT "))
            {
                Add(new ELEM_COMMENT(plc, line));
            }
            else if (line.StartsWith("CONTACTS "))
            {
                Add(new ELEM_CONTACTS(plc, line));
            }
            else if (line.StartsWith("COIL "))
            {
                Add(new ELEM_COIL(plc, line));
            }
            else if (line.StartsWith("TON "))
            {
                Add(new ELEM_TON(plc, line));
            }
            else if (line.StartsWith("TOF "))
            {
                Add(new ELEM_TOF(plc, line));
            }
            else if (line.StartsWith("RTO "))
            {
                Add(new ELEM_RTO(plc, line));
            }
            else if (line.StartsWith("CTC "))
            {
                Add(new ELEM_CTC(plc, line));
            }
            else if (line.StartsWith("MOVE "))
            {
                Add(new ELEM_MOVE(plc, line));
            }
            else if (line.StartsWith("EQU "))
            {
                Add(new ELEM_EQU(plc, line));
            }
            else if (line.CompareTo("OPEN") == 0)
            {
                Add(new ELEM_OPEN(plc, line));
            }
            else if (line.CompareTo("SHORT") == 0)
            {
                Add(new ELEM_SHORT(plc, line));
            }
            else if (line.CompareTo("OSR") == 0)
            {
                Add(new ELEM_ONE_SHOT_RISING(plc, line));
            }
            else if (line.CompareTo("OSF") == 0)
            {
                Add(new ELEM_ONE_SHOT_FALLING(plc, line));
            }
            else if (line.Length > 0)
            {
                Console.WriteLine("Ignored : " + line);
            }
        }
    }
	
    public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
		// Elements work on $rung_top rather than on StateInOut, so clearing power inside the rung
		// leaves the caller's bit as it was, and each rung starts from its input.
		Compiler.OutC(string.Format("{0}; // $rung_top = {1}", Compiler.AssignBit("$rung_top", Compiler.GetBit(StateInOut)), StateInOut));
        base.CompilePass2C(Compiler, "$rung_top");
    }

    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        Compiler.vmComment("");
        Compiler.vmComment("= RUNG =");
        Compiler.vmGetBit(StateInOut);
        Compiler.vmPutBit("$rung_top");
        base.CompilePass2VM(Compiler, "$rung_top");
    }
}

//-----------------------------------------------------------------------------
// A series list acts like a rung, passing the input power flow from the top
// of the list to the bottom of the list.
//-----------------------------------------------------------------------------
class ELEM_SERIES : ELEM_RUNG
{
    public ELEM_SERIES(PLC PlcOwner) : base(PlcOwner) { }

    public override string Marker()
    {
        return "SERIES";
    }

    /// <summary>
    /// Series elements share StateInOut in order, so once one clears it, every later element sees
    /// power off. This override does not call the rung version, so there is no $rung_top copy.
    /// </summary>
    public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
        Compiler.Begin(Marker(), "");
        Compiler.Indent(1);
        foreach (ELEM elem in items)
        {
            elem.CompilePass2C(Compiler, StateInOut);
        }
        Compiler.Indent(-1);
        Compiler.End(Marker(), "");
    }

    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        Compiler.vmComment("");
        Compiler.vmComment(Marker());
        foreach (ELEM elem in items)
        {
            elem.CompilePass2VM(Compiler, StateInOut);
        }
    }
}

class ELEM_PARALLEL : ELEM_RUNG
{
    public String parThis;
    public String parOut;

    public ELEM_PARALLEL(PLC PlcOwner) : base(PlcOwner) { }

    public override string Marker()
    {
        return "PARALLEL";
    }

    /// <summary>
    /// The two bit names are kept in fields for pass 2, so CompilePass1 must run on this block
    /// before either pass-2 method; the child elements then get their own pass 1.
    /// </summary>
    public override void CompilePass1(PLC_COMPILER Compiler)
    {
        parThis = Compiler.AllocateBitOneShot("$parThis");
        parOut = Compiler.AllocateBitOneShot("$parOut");
        base.CompilePass1(Compiler);
    }
    
    public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
        Compiler.Begin(Marker(), "");

        // parOut starts false, and any branch that ends with power sets it. For example, with
        // input true, a first branch of open contacts and a second branch that keeps power,
        // parThis ends false and then true, so parOut and the output become true.
        Compiler.OutC(string.Format("{0}; // {1} = false", Compiler.ClearBit(parOut), parOut));
        foreach (ELEM elem in items)
        {
            Compiler.Indent(1);
            Compiler.OutC(string.Format("{0}; // {1} = {2}", Compiler.AssignBit(parThis, Compiler.GetBit(StateInOut)), parThis, StateInOut));
            elem.CompilePass2C(Compiler, parThis);
			Compiler.OutC(string.Format("if ( {0} ) {1};  // if ({2}) {3} = true", Compiler.GetBit(parThis), Compiler.SetBit(parOut), parThis, parOut));
            Compiler.Indent(-1);
        }
        Compiler.OutC(string.Format("{0}; // {1} = {2}", Compiler.AssignBit(StateInOut, Compiler.GetBit(parOut)), StateInOut, parOut));

        Compiler.End(Marker(), "");
    }

    // The VM pass of the same circuit: each branch runs on a copy of the input in parThis, and
    // parOut ORs the branches.
    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        Compiler.vmComment("");
        Compiler.vmComment(Marker());
        Compiler.vmClearBit(parOut);
        foreach (ELEM elem in items)
        {
            Compiler.vmGetBit(StateInOut);
            Compiler.vmPutBit(parThis);
            elem.CompilePass2VM(Compiler, parThis);
            Compiler.vmSkipIfBitClear(parThis);
            Compiler.vmSetBit(parOut);
        }
        Compiler.vmGetBit(parOut);
        Compiler.vmPutBit(StateInOut);
    }
}

class ELEM_PROGRAM : ELEM_LIST
{
    public ELEM_PROGRAM(PLC PlcOwner) : base(PlcOwner)
    {
    }

    public override string Marker()
    {
        return "PROGRAM";
    }

    /// <summary>
    /// Only lines reading RUNG start a rung; any other line outside a rung is ignored, and reading
    /// runs to the end of the stream.
    /// </summary>
    public override void LoadFromTextStream(StreamReader sr, ref int LineCounter)
    {
        string line;
        ELEM_RUNG elem;

        while (true)
        {
            line = sr.ReadLine();
            if (line == null) break;
            LineCounter++;
            line = line.Trim();
            if (line.CompareTo("RUNG") == 0)
            {
                elem = new ELEM_RUNG(plc);
                elem.LoadFromTextStream(sr, ref LineCounter);
                Add(elem);
            }
        }
		Console.WriteLine("  {0} RUNG", Count());
    }

    public override void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
        int rungIndex;

        Compiler.OutC("");
        Compiler.OutC("// plc Implementation");
        Compiler.OutC("void plcTask(void)");
        Compiler.OutC("{");
		Compiler.Indent(1);
		
        // The generated task exits at once when the master bit is off, and each call executes at
        // most one rung, chosen by plcTaskRung.
        Compiler.OutC(string.Format("  if ( !{0} ) return; // Master relay is off... exit task", Compiler.GetBit(StateInOut)));
        Compiler.OutC(string.Format("  // {0} rungs to execute", items.Count));
        Compiler.OutC("  switch ( plcTaskRung ) {");

        // Generate a switch() block, with one case per rung
        rungIndex = 0;
        foreach (ELEM_RUNG row in items)
        {
            Compiler.OutC(string.Format("    case {0} : ", rungIndex));
            Compiler.Indent(2);
            row.CompilePass2C(Compiler, StateInOut);
            Compiler.Indent(-2);
            Compiler.OutC("        break;");
            rungIndex++;
        }
        Compiler.OutC("  } // switch( plcTaskRung )");

		// One cycle of execution
        Compiler.OutC(string.Format("  if ( plcTaskRung == {0} ) {{", items.Count));
        Compiler.OutC("    // All rungs are executed, update plcTimerTicks");
        Compiler.OutC("    plcTimerTicks = plcTimerTicksOccured();");
		// new cycle will begin if ( plcTimerTicks >= 0 )
        Compiler.OutC("    if ( plcTimerTicks >= 0 ) plcTaskRung = 0;");
        Compiler.OutC("  } else plcTaskRung++;");
		Compiler.Indent(-1);
		Compiler.OutC("} // void plcTask(void)");
	}

    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        // Sets $mcr before the rungs, then compiles each rung in list order with StateInOut as its
        // input.
        Compiler.vmSetBit("$mcr", "master relay");
        foreach (ELEM_RUNG row in items)
        {
            row.CompilePass2VM(Compiler, StateInOut);
        }
    }
}
