using System;
using System.IO;
using System.Collections.Generic;

/*
Element list and element definition
*/

// Generic all purpose Element Class
class ELEM
{
    public PLC plc;
    public ELEM(PLC PlcOwner)
    {
        plc = PlcOwner;
    }

    /*----------------------------------*/
    /* TEXT OR MEMORY TRANSLATION       */
    /*----------------------------------*/
    // all marker string for element type
    public virtual string Marker()
    {
        return "*Error* ELEM Marker";
    }		
    // write the element to a text stream
    public virtual void WriteToTextStream(StreamWriter sw, string Indent)
    {
        sw.WriteLine(Indent + Marker() + "*ERROR* ELEM WriteToTextStream : can't be used");
    }		
    // load the element from a text stream
    public virtual void LoadFromTextStream(StreamReader sr, ref int LineCounter)
    {
        Console.WriteLine("*ERROR* ELEM LoadFromTextStream : can't be used");
    }						

    /*----------------------------------*/
    /* COMPILER CODE GENERATION         */
    /*----------------------------------*/
    // Called by one compiler pass upon each element
    public virtual void CompilePass1(PLC_COMPILER Compiler)
    { }
    // Called by one compiler pass upon each element
    public virtual void CompilePass2C(PLC_COMPILER_C Compiler,string StateInOut)
    {
	    Compiler.CompileError(String.Format("ELEM Compile Pass2 not programmed : {0}", Marker()));
	    return;
    }				
    // Called by one compiler pass upon each element
    public virtual void CompilePass2VM(PLC_COMPILER_VM Compiler, string StateInOut)
    {
	    Compiler.CompileError(String.Format("ELEM Compile Pass2 not programmed : {0}", Marker()));
	    return ;
    }

}	// the class ELEM


/*------------------------------------*/
/* GENERAL LISTS OF ELEMENTS          */
/*------------------------------------*/
class ELEM_LIST : ELEM
{
    /// <summary>
    /// Children are kept in insertion order, and every pass visits them in that order.
    /// </summary>
    public readonly List<ELEM> items = new List<ELEM>();
    public ELEM_LIST(PLC PlcOwner) : base(PlcOwner) { }
    public override string Marker() { return "LIST"; }

    public int Count() { return items.Count; }
    public void Add(ELEM item)
    {
        items.Add(item);
    }
    public override void WriteToTextStream(StreamWriter sw, string Indent)
    {
        // The list is written as its marker, children indented four spaces, then END.
        sw.WriteLine(Indent + Marker());
        foreach (ELEM item in items)
        {
            item.WriteToTextStream(sw, Indent + "    ");
        }
        sw.WriteLine(Indent + "END");
	    return;
    }
    public override void CompilePass1(PLC_COMPILER Compiler)
    {
        foreach (ELEM item in items)
        {
            item.CompilePass1(Compiler);
        }
    }
    public override void CompilePass2C(PLC_COMPILER_C Compiler,string StateInOut)
    {
        foreach (ELEM item in items)
        {
            item.CompilePass2C(Compiler, StateInOut );
        }
    }
    // Called by one compiler pass upon each element
    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, string StateInOut)
    {
        foreach (ELEM item in items)
        {
            item.CompilePass2VM(Compiler, StateInOut);
        }
    }		
};	// class ELEM_LIST : ELEM

class ELEM_IO_LIST : ELEM_LIST
{
    public ELEM_IO_LIST(PLC PlcOwner) : base(PlcOwner) { }
    public override string Marker() { return "IO_LIST"; }
    public override void LoadFromTextStream(StreamReader sr, ref int LineCounter)
    {
        string lin;
        while (true)
        {
            lin = sr.ReadLine();
            if (lin== null)
                break;
            LineCounter++;
            lin = lin.Trim();
            // A line containing " at " is taken as the older format before the INPUT, OUTPUT and
            // RELAY prefixes are tested.
            if (lin.IndexOf(" at ") != -1) { OldFormat0_1_IO(lin); }
            else if (lin.StartsWith("INPUT")) { Add(new ELEM_IO_INPUT(plc,lin)); }
            else if (lin.StartsWith("OUTPUT")) { Add(new ELEM_IO_OUTPUT(plc,lin)); }
            else if (lin.StartsWith("RELAY")) { Add(new ELEM_IO_RELAY(plc, lin)); }
            else if (lin.CompareTo("END") == 0) {  break;}
            else if (lin.Length != 0)
            {
                Console.WriteLine("Ignored : " + lin);
            }
        }
    }
    // A .ld IO line, "Xstart at 2" : name, "at", package pin of the micro that Module1.FindOldMcu
    // found. The pin gives the port and bit, none when the micro or the pin is unknown.
    void OldFormat0_1_IO(string lin)
    {
        string[] ss = lin.Split(' ');
        string pins = " " + Module1.OldMcuPins + " ";
        int at = pins.IndexOf(" " + ss[2] + "=");
        // port and bit as ELEM_IO.WriteToTextStream writes them, PORTA:#0
        string portBit = ":#0";
        if (at != -1)
        {
            at = at + ss[2].Length + 2;
            portBit = String.Format("PORT{0}:#{1}", pins[at], pins[at + 1]);
        }
        ELEM_IO io = null;
        if (lin.StartsWith("X")) { io = new ELEM_IO_INPUT(plc, "INPUT " + ss[0] + " " + portBit); }
        else if (lin.StartsWith("Y")) { io = new ELEM_IO_OUTPUT(plc, "OUTPUT " + ss[0] + " " + portBit); }
        else if (lin.StartsWith("R")) { io = new ELEM_IO_RELAY(plc, "RELAY " + ss[0] + " " + portBit); }
        else
        {
            Console.WriteLine("Ignored : " + lin);
            return;
        }
        io.pin = Convert.ToInt32(ss[2]);
        Add(io);
    }
}

/*------------------------------------*/
/* Target list for compilation        */
/* currently just one Target          */
/*------------------------------------*/
class ELEM_TARGET : ELEM
{
    public string micro;
    public int cycleTime;
    public int mcuClock;
    public int baudRate;
    public string compiled;
    public ELEM_IO_LIST io_list;

    public ELEM_TARGET(PLC PlcOwner) : base(PlcOwner)
    {
        io_list = new ELEM_IO_LIST(PlcOwner);
        Console.WriteLine("Target created");
    }
    public override string Marker() { return "TARGET"; }
    public override void WriteToTextStream(StreamWriter sw, string Indent)
    {
        sw.WriteLine(Indent + Marker());
        sw.WriteLine(Indent + "    MICRO=" + micro);
        sw.WriteLine(Indent + "    CYCLE={0}", cycleTime);
        sw.WriteLine(Indent + "    CRYSTAL={0}", mcuClock);
        sw.WriteLine(Indent + "    BAUD={0}", baudRate);
        sw.WriteLine(Indent + "    COMPILED=" + compiled);	// save target compile name
        io_list.WriteToTextStream(sw, Indent + "    ");			// write IO List
        sw.WriteLine(Indent + "END");// close
	    return;
    }
    public override void LoadFromTextStream(StreamReader sr, ref int LineCounter)
    {
        string lin;
        while (true)
        {
            lin = sr.ReadLine();
            if (lin == null)
                break;
            LineCounter++;
            lin = lin.Trim();
            // The IO list, "IO LIST" in a .ld file and its marker "IO_LIST" in a .ld2 file, is read
            // from the same reader, so it consumes lines up to its own END before target parsing
            // resumes.
            if (lin.CompareTo("IO LIST") == 0 || lin.CompareTo(io_list.Marker()) == 0)
            { io_list.LoadFromTextStream(sr, ref LineCounter); }
            else if (lin.StartsWith("MICRO=")) 
            {
                // Everything after the first '=' is kept, so values may themselves contain '='.
                micro = lin.Substring(lin.IndexOf("=") + 1);
                Module1.FindOldMcu(micro);

            }
            else if (lin.StartsWith("CYCLE=")) { cycleTime = (int)(System.Convert.ToUInt32(lin.Substring(lin.IndexOf("=") + 1))); }
            else if (lin.StartsWith("CRYSTAL=")) { mcuClock = (int)(System.Convert.ToUInt32(lin.Substring(lin.IndexOf("=") + 1))); }
            else if (lin.StartsWith("BAUD=")) { baudRate = (int)(System.Convert.ToUInt32(lin.Substring(lin.IndexOf("=") + 1))); }
            else if (lin.StartsWith("COMPILED=")) { compiled = (lin.Substring(lin.IndexOf("=") + 1)); }
            else if ((lin.CompareTo("END") == 0)) { break; }
            // hack so we can load older type of files (use PROGRAM as a closing tag for everything)
            else if ((lin.CompareTo("PROGRAM") == 0)) { break; }
            // anything else is ignored
            else if (lin.Length != 0) { Console.WriteLine("Ignored : " + lin); }
        }
    }

    public override void CompilePass1(PLC_COMPILER Compiler)
    { io_list.CompilePass1(Compiler); }
    public override void CompilePass2C(PLC_COMPILER_C Compiler, string StateInOut)
    {
        Compiler.OutH(String.Format("// MICRO    = {0}", micro));
        Compiler.OutH(String.Format("// CYCLE    = {0}", cycleTime));
        Compiler.OutH(String.Format("// CRYSTAL  = {0}", mcuClock));
        Compiler.OutH(String.Format("// BAUD     = {0}", baudRate));
        Compiler.OutH(String.Format("// COMPILED = {0}", compiled));
        io_list.CompilePass2C(Compiler ,StateInOut );
    }
    // Called by one compiler pass upon each element
    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, string StateInOut)
    {
        Compiler.vmComment("");
        Compiler.vmComment("Target : "+micro);
        io_list.CompilePass2VM(Compiler, StateInOut);
    }
}

class ELEM_TARGET_LIST : ELEM_LIST
{
    public ELEM_TARGET_LIST(PLC PlcOwner) : base(PlcOwner) { }
    public override string Marker() { return "TARGET_LIST"; }
}

/*------------------------------------*/
// structure elements for I/O
class ELEM_IO : ELEM
{
    public string name;
    public string port;
    public int size;
    public int pin;
    public int bit;
    /// <summary>
    /// str is a line as WriteToTextStream writes it, "INPUT Xstart PORTA:#0", which sets name, port
    /// and bit; pin keeps its default.
    /// </summary>
    public ELEM_IO(PLC PlcOwner,string str) : base(PlcOwner)
    {
        string[] ss = str.Split(' ', ':', '#');
        name = ss[1];
        port = ss[2];
        bit = Convert.ToInt32(ss[4]);
    }
    public override string Marker() { return "IO"; }

    public override void WriteToTextStream(StreamWriter sw, string Indent)
    {
        sw.WriteLine(Indent + Marker() + " " + name + " {0}:#{1}", port, bit);
    }

    public override void CompilePass1(PLC_COMPILER Compiler)
    {
        // IO bits go into addressing space 0, with the port as the var name and BitN as the bit
        // name.
        Compiler.AddBit(name, 0, port, String.Format("Bit{0}", bit));
    }
    public override void CompilePass2C(PLC_COMPILER_C Compiler, string StateInOut)
    {   }
    // Called by one compiler pass upon each element
    public override void CompilePass2VM(PLC_COMPILER_VM Compiler, string StateInOut)
    {
        Compiler.vmComment("");
        Compiler.vmComment(String.Format("{0} = {1}:#{2}", name, port, bit));
    }
};

class ELEM_IO_INPUT : ELEM_IO
{
    public ELEM_IO_INPUT(PLC PlcOwner,string str) : base(PlcOwner, str) { }
    public override string Marker() { return "INPUT"; }
}
class ELEM_IO_OUTPUT : ELEM_IO
{
    public ELEM_IO_OUTPUT(PLC PlcOwner,string str) : base(PlcOwner, str) { }
    public override string Marker() { return "OUTPUT"; }
}
class ELEM_IO_RELAY : ELEM_IO
{
    public ELEM_IO_RELAY(PLC PlcOwner, string str) : base(PlcOwner, str) { }
    public override string Marker() { return "RELAY"; }
}
