/*
 * Holds one program's target list and rungs, loads them from a .ld or .ld2 text file, saves them
 * back, and drives the compiler passes. LoadFromFile hands its single reader and line counter to
 * the target and then the program, so each one consumes its own block before the loop resumes.
 * CycleTime and the compile passes use selTarget, so a file containing a target must be loaded
 * first, and CompilePass1 is meant to run before CompilePass2C or CompilePass2VM.
 */
using System;
using System.IO;


class PLC : IDisposable
{
    /// <summary>
    /// Each TARGET block read is appended here, but only the last one read is used.
    /// </summary>
    ELEM_TARGET_LIST targets;
    ELEM_PROGRAM program;

    /// <summary>
    /// Last target read by LoadFromFile; CycleTime and every compile pass read it.
    /// </summary>
    ELEM_TARGET selTarget;

    public PLC()
    {
        targets = new ELEM_TARGET_LIST(this);
        program = new ELEM_PROGRAM(this);
        Console.WriteLine("PLC created");
    }

    void releaseModelessDialogs()
    {
    }

    /// <summary>
    /// Reads a .ld file, "LDmicro0.1" then the target's lines up to PROGRAM and the rungs, or a
    /// .ld2 file as WriteToTextStream writes it. The target read becomes selTarget.
    /// </summary>
    public void LoadFromFile(string path)
    {
        StreamReader sr = File.OpenText(path);
        string lin;
        int LineCounter = 0;
        while ((lin = sr.ReadLine()) != null)
        {
            LineCounter++;
            lin = lin.Trim();
            if (lin.CompareTo("LDmicro0.1") == 0 || lin.CompareTo("TARGET") == 0)
            {
                selTarget = new ELEM_TARGET(this);
                // The target reads from the shared reader up to its END, or up to PROGRAM in a .ld
                // file.
                selTarget.LoadFromTextStream(sr, ref LineCounter);
                targets.Add(selTarget);
            }
            // in a .ld file the target's loading has read PROGRAM already
            if (lin.CompareTo("LDmicro0.1") == 0 || lin.CompareTo("PROGRAM") == 0)
            {
                // The program reads its rungs from the same reader, continuing where the target
                // stopped.
                program.LoadFromTextStream(sr, ref LineCounter);
            }
        }
        sr.Close();
    }

    public void SaveToFile(string path)
    {
        StreamWriter sw = File.CreateText(path);
        WriteToTextStream(sw, "");
        sw.Close();
    }

    public virtual void WriteToTextStream(StreamWriter sw, string Indent)
    {
        // LoadFromFile does not match this header, so a saved file is recognised by its TARGET and
        // PROGRAM markers instead.
        sw.WriteLine(Indent + "LDmicro2.0");
        targets.WriteToTextStream(sw, Indent);
        program.WriteToTextStream(sw, Indent);
    }

    /// <summary>
    /// The value is in microseconds, like timer delays: the selected target's CYCLE=. Under
    /// CYCLE=10000, a 10 ms cycle, a timer's period is its delay divided by 10000.
    /// </summary>
    public int CycleTime()
    {
        return selTarget.cycleTime;
	}

    public virtual void CompilePass1(PLC_COMPILER Compiler)
    {
        selTarget.CompilePass1(Compiler);
        program.CompilePass1(Compiler);
    }

	public virtual void CompilePass2C(PLC_COMPILER_C Compiler, String StateInOut)
    {
		// An 8-bit rung index cannot hold 256 or more rungs, so 300 rungs need 16 bits; Match
		// ignores case, so this widens the PlcTaskRung that Reset allocated.
		if (program.items.Count > 255)
		{
            Compiler.AllocateVar("plcTaskRung", 16, true);
		}
        selTarget.CompilePass2C(Compiler, StateInOut);
        // Rungs get "$mcr" as their state bit rather than StateInOut.
        program.CompilePass2C(Compiler, "$mcr");
        // Headers are written after both passes so that bits and vars allocated during them are
        // declared.
        Compiler.HeaderDefines();
        Compiler.HeaderGlobals();
        Compiler.OutH("");
        Compiler.OutH("// function prototypes");
        Compiler.OutH("/**");
        Compiler.OutH(" * user must provide the following function depending of timer implementation");
        Compiler.OutH(" * the value returned by plcTimerTicksOccured() produce these behaviors :");
        Compiler.OutH(" *    -1 : no timer ticks occured, plcTask() will exit without executing rungs");
        Compiler.OutH(" *     0 : no timer ticks occured, plcTask() will execute rungs");
        Compiler.OutH(" *    >0 : timer ticks occured, PLC timers are updated, plcTask() execute rungs");
        Compiler.OutH(" */");
        Compiler.OutH("int8 plcTimerTicksOccured(void);");
        Compiler.OutH("");
        Compiler.OutH("/**");
        Compiler.OutH(" * Reset the PLC");
        Compiler.OutH(" */");
		Compiler.OutH("void plcReset(void);");
        Compiler.OutH("");
        Compiler.OutH("/**");
        Compiler.OutH(" * cooperative PLC task, execute one rung at each call");
        Compiler.OutH(" */");
		Compiler.OutH("void plcTask(void);");
		Compiler.OutH("");
    }

    public virtual void CompilePass2VM(PLC_COMPILER_VM Compiler, String StateInOut)
    {
        selTarget.CompilePass2VM(Compiler, StateInOut);
        // Unlike the C pass, the program receives the caller's StateInOut.
        program.CompilePass2VM(Compiler, StateInOut);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing) releaseModelessDialogs();
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
