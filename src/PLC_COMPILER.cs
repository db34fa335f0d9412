using System;
using System.IO;
using System.Collections.Generic;

class PLC_SYMBOL
{
    public string SymbolName;
    public int AddrsSpace;

    public PLC_SYMBOL(string Name, int AddressingSpace)
    {
        SymbolName = Name;
        AddrsSpace = AddressingSpace;
    }
    public bool Match(string Name)
    {
        // Names compare case-insensitively with invariant culture, so "Motor" and "MOTOR" count as
        // the same symbol for every lookup and duplicate check.
        return String.Equals(SymbolName, Name, StringComparison.InvariantCultureIgnoreCase);
    }
}

class PLC_LABEL_SYMBOL : PLC_SYMBOL
{
    public PLC_LABEL_SYMBOL(string LabelName) :
        base(LabelName, 0 /* no sense to LABELS */)
    {
    }
}

class PLC_BIT_SYMBOL : PLC_SYMBOL
{
    public string varName, bitName;

    public PLC_BIT_SYMBOL(string SymbolName, int AddressingSpace, string VarName, string BitName) :
         base(SymbolName, AddressingSpace)
    {
        varName = VarName;
        bitName = BitName;
    }
};

class PLC_VAR_SYMBOL : PLC_SYMBOL
{
    public int varSize;
    public bool varUnsigned;

    public PLC_VAR_SYMBOL(string SymbolName, int AddressingSpace,
                            int VarSize, bool VarUnsigned) :
        base(SymbolName, AddressingSpace)
    {
        varSize = VarSize;
        varUnsigned = VarUnsigned;
    }

    public void MinSize(int VarSize)
    {
        if (varSize < VarSize)
        {
            varSize = VarSize;
        }
    }
};

class PLC_COMPILER
{
    protected readonly List<PLC_LABEL_SYMBOL> Labels = new List<PLC_LABEL_SYMBOL>();
    protected readonly List<PLC_BIT_SYMBOL> Bits = new List<PLC_BIT_SYMBOL>();
    protected readonly List<PLC_VAR_SYMBOL> Vars = new List<PLC_VAR_SYMBOL>();

    // just a counter for the bits allocation
    protected int BitAllocationCounter;

    // used to indent the output, based on the ladder structure
    protected string IndentTabs;

    // do we allow two symbols with the same name,
    // especially bits and vars with the same name
    public bool AllowSameSymbolNames;

    public PLC_COMPILER()
    {
        AllowSameSymbolNames = false;
        IndentTabs = "";
    }

    /*****************************/
    /*   Compiler sharred services  */
    /*****************************/
    // test if a symbol with this name already exists
    protected bool AllowSymbolAllocation(string Name)
    {
        // When same names are allowed, no lookup is done, so a bit, a var and a label may all
        // share one name.
        if (AllowSameSymbolNames)
        {
            return true;
        }
        else if (IsLabelAllocated(Name))
        {
            return false;
        }
        else if (IsBitAllocated(Name))
        {
            return false;
        }
        else if (IsVarAllocated(Name))
        {
            return false;
        }
        return true;
    }
    // we do not need the varname nor extension management (at least for now)
    protected bool IsLabelAllocated(string Name)
    {
        foreach (PLC_LABEL_SYMBOL label in Labels)
        {
            if (label.Match(Name))
            {
                return true;
            }
        }
        return false;
    }
    // we do not need the varname nor extension management (at least for now)
    protected bool IsVarAllocated(string Name)
    {
        foreach (PLC_VAR_SYMBOL var in Vars)
        {
            if (var.Match(Name))
            {
                return true;
            }
        }
        return false;
    }
    // if available return the PLC_BIT_SYMBOL of the bit in Bit
    protected bool FindBit(string Name, ref PLC_BIT_SYMBOL Bit)
    {
        // Returns false and leaves Bit unchanged when no bit matches; the first match in insertion
        // order wins.
        foreach (PLC_BIT_SYMBOL bit in Bits)
        {
            if (bit.Match(Name))
            {
                Bit = bit;
                return true;
            }
        }
        return false;
    }
    // true when Bits holds a bit of that name
    protected bool IsBitAllocated(string Name)
    {
        PLC_BIT_SYMBOL bit = null;
        return FindBit(Name, ref bit);
    }

    public void Indent(int Tabs)
    {
        if (Tabs<0)
        {
            // A negative Tabs removes that many leading tabs; removing more than are present makes
            // String.Remove throw, so each Indent(+n) should be matched by an Indent(-n).
            IndentTabs = IndentTabs.Remove(0, -Tabs);
        }
        if (Tabs>0)
        {
            // PadRight to the current length plus Tabs appends exactly Tabs tab characters.
            IndentTabs = IndentTabs.PadRight(IndentTabs.Length + Tabs, '\t');
        }
    }

    // used to be called first, to Reset the symbol table
    public void Reset()
    {
        BitAllocationCounter = 0;
        Labels.Clear();
        Bits.Clear();
        Vars.Clear();
        // reserved and special symbols
        AllocateVar("PlcStatus", 8, true);
        AddBit("$carry", 1, "PlcStatus", "Carry");
        AddBit("$zero", 1, "PlcStatus", "Zero");
        AddBit("$negative", 1, "PlcStatus", "Neg");
        AllocateVar("PlcSysBits", 8, true);
        AddBit("$mcr", 1, "PlcSysBits", "MCR");
        AddBit("$rung_top", 1, "PlcSysBits", "RungTop");
        AddBit("$bit", 1, "PlcSysBits", "Bit");
        AddBit("$scratch", 1, "PlcSysBits", "Scratch");
        AllocateVar("PlcTaskRung", 8, true);
        // PlcTimerTicks is the only reserved var created signed.
        AllocateVar("PlcTimerTicks", 8);
    }

    public virtual string BitSyntaxName(string Name)
    {
	    return Name;
    }
    public virtual string VarSyntaxName(string Name)
    {
        return Name;
    }
    public virtual string CompileError(string Msg)
    {
	    return Msg;
    }

    // Allocate a new label, PREFIXn, with the first sequence number N from 0 that Labels does not
    // hold yet
    public string AllocateLabelOneShot(string Prefix)
    {
        int i;
        for (i = 0; IsLabelAllocated(Prefix + i); i++)
        {
        }

        string Name = Prefix + i;
        Labels.Add(new PLC_LABEL_SYMBOL(Name));
        return Name;
    }

    // create a new bit with NAME, NAME:#BIT_ADDRESS_SPACE will be VAR:#BITNAME
    // may generate CompileError if anything is not expected
    public void AddBit(string Name, int AddressingSpace, string VarName, string BitName)
    {
        if (AllowSymbolAllocation(Name))
        {
            Bits.Add(new PLC_BIT_SYMBOL(Name, AddressingSpace, VarName, BitName));
        }
        else
        {
            // The duplicate symbol is not added, and the error is shown.
            Console.WriteLine("*ERROR* {0}", CompileError(String.Format("Duplicate symbol {0}", Name)));
        }
    }

    // create a new bit with NAME, if not already allocated
    public void AllocateBit(string Name)
    {
        // exit if it's already exist
        if (IsBitAllocated(Name))
        {
            return;
        }
        // other wise add the new bit
        int idx = BitAllocationCounter / 8;
        int bit = BitAllocationCounter % 8;
        // The counter advances even if AddBit later rejects the name as a duplicate, leaving that
        // bit position unused.
        BitAllocationCounter++;
        // when 8 bits have been allocated (bit=0), add a new variable for the subsequent bits
        // Note that PlcBits is a 8 bits unsigned variable
        // it's only an internal implementation
        if (bit == 0)
        {
            AllocateVar(String.Format("PlcBits{0}", idx), 8, true);
        }
        AddBit(Name, 1, String.Format("PlcBits{0}", idx), String.Format("Bit{0}", bit));
    }

    // Allocate a new bit, Starting with prefix PREFIXn
    // Adding a sequence number N starting at 0
    // That bit is added by calling AllocateBit
    public string AllocateBitOneShot(string Prefix)
    {
        // look for a none used name prefix+n
        int i;
        // Tries Prefix0, Prefix1, ... and stops at the first name not yet held by a bit; only bits
        // are checked here, so a var or label with that name still hits the duplicate check in
        // AddBit.
        for (i = 0; IsBitAllocated(Prefix + i) ; i++)
        {
        }

        // then add the bit and return its name
        string Name = Prefix + i;
        AllocateBit(Name);
        return Name;
    }

    // default one to AddVar, takes signed by default
    public void AddVar(string Name, int AddressingSpace, int VarSize)
    {
        // This overload always adds a signed variable.
        AddVar(Name, AddressingSpace, VarSize, false);
    }
    // add a new PLC symbol, variable of a given size
    // Name: name of the variable
    // AddressingSpace: IO/INTERNAL/EXTERNAL/SPECIAL
    // VarSize: size of the variable
    // Unsigned: if true the variable is considered unsigned. Signed by default
    public void AddVar(string Name, int AddressingSpace, int VarSize, bool Unsigned)
    {
        if (AllowSymbolAllocation(Name))
        {
            Vars.Add(new PLC_VAR_SYMBOL(Name, AddressingSpace, VarSize, Unsigned));
        }
        else
        {
            Console.WriteLine("*ERROR* {0}", CompileError(String.Format("Duplicate symbol {0}", Name)));
        }
    }

    // this one is used to declare MCU general use variables, internal to the MCU
    // Name: name of the variable
    // MinSize will be expected
    public void AllocateVar(string Name, int VarSize, bool Unsigned)
    {
        // if already allocated, exit
        foreach (PLC_VAR_SYMBOL fvar in Vars)
        {
            if (fvar.Match(Name))
            {
                // don't shrink when allocating a var already created
                fvar.MinSize(VarSize);
                return;
            }
        }

        // otherwise add new
        AddVar(Name, 1, VarSize, Unsigned);
    }
    public void AllocateVar(string Name, int VarSize)
    {
        AllocateVar(Name, VarSize, false);
    }

    // write the bits name table
    public virtual void DumpBitsTable(TextWriter sw)
    {
        // Writes one assembler comment line per bit, in allocation order, mapping the symbol to
        // its syntax name.
        sw.WriteLine(";=== Bits Table ===");
        foreach (PLC_BIT_SYMBOL bit in Bits)
        {
            sw.WriteLine("; {0} = {1}", bit.SymbolName, BitSyntaxName(bit.SymbolName));
        }
    }
}
class PLC_COMPILER_C : PLC_COMPILER
{
    TextWriter swH;
    private TextWriter swC;

    public PLC_COMPILER_C(TextWriter OutputH, TextWriter OutputC)
    {
        swH = OutputH;
        swC = OutputC;
        // Only IO and internal bits expand by default, so external and special bits are accessed
        // through the generated macros.
        ExpandReplaceMacroBitIO = true;
        ExpandReplaceMacroBitInternal = true;
    }

    /*****************************/
    /*   Syntax name services    */
    /*****************************/
    // each compiler has some specific syntax names
    // the following public members alter the behavior
    // of the nametable SYNTAX generator
    public bool ExpandReplaceMacroBitIO;
    public bool ExpandReplaceMacroBitInternal;
    public bool ExpandReplaceMacroBitExternal;
    public bool ExpandReplaceMacroBitSpecial;

    protected virtual string MacroGetBit(string src, bool Expand)
    {
        // With Expand true the bit is written directly; otherwise a $plc macro is written that
        // HeaderDefines must have declared.
        if (Expand)
        {
            return BitSyntaxName(src);
        }
        else
        {
            return "$plcGetBit_" + src;
        }
    }
    protected virtual string MacroAssignBit(string dest, string src, bool Expand)
    {
        if (Expand)
        {
            return BitSyntaxName(dest) + " = " + src;
        }
        else
        {
            return "$plcAssignBit_" + dest + "(" + src + ")";
        }
    }
    protected virtual string MacroSetBit(string dest, bool Expand)
    {
        if (Expand)
        {
            return BitSyntaxName(dest) + " = true";
        }
        else
        {
            return "$plcSetBit_" + dest;
        }
    }
    protected virtual string MacroClearBit(string dest, bool Expand)
    {
        if (Expand)
        {
            return BitSyntaxName(dest) + " = false";
        }
        else
        {
            return "$plcClearBit_" + dest;
        }
    }

    // a bit is written directly unless its addressing space is not expanded, then its $plc macro
    // is written; a bit that is not allocated has no macro
    protected bool ExpandBit(string Name)
    {
        PLC_BIT_SYMBOL bit = null;
        if (!FindBit(Name, ref bit))
        {
            return true;
        }
        return !(
            ((bit.AddrsSpace == 0) && !ExpandReplaceMacroBitIO) ||
            ((bit.AddrsSpace == 1) && !ExpandReplaceMacroBitInternal) ||
            ((bit.AddrsSpace == 2) && !ExpandReplaceMacroBitExternal) ||
            ((bit.AddrsSpace == 3) && !ExpandReplaceMacroBitSpecial)
        );
    }
    public string GetBit(string src)
    {
        return MacroGetBit(src, ExpandBit(src));
    }
    public string AssignBit(string dest, string src)
    {
        return MacroAssignBit(dest, src, ExpandBit(dest));
    }
    public string SetBit(string dest)
    {
        return MacroSetBit(dest, ExpandBit(dest));
    }
    public string ClearBit(string dest)
    {
        return MacroClearBit(dest, ExpandBit(dest));
    }

    /*****************************/
    /*   Compiler stream output  */
    /*****************************/
    // header output
    public virtual void OutH(string Line)
    {
        swH.WriteLine(Line);
    }
    // code output, indented
    public virtual void OutC(string Line)
    {
        // Every code line is prefixed by the current indentation from Indent.
        swC.WriteLine("{0}{1}", IndentTabs, Line);
    }

    /*****************************/
    /*   Compiler tags usage     */
    /*****************************/
    // begin and end a block with a cooment in the code
    public virtual void Begin(string BlockMarker, string BlockName)
    {
        OutC("");
        OutC(String.Format("// BEGIN {0} {1}", BlockMarker, BlockName));
    }
    public virtual void End(string BlockMarker, string BlockName)
    {
        OutC(String.Format("// END {0} {1}", BlockMarker, BlockName));
    }

    /*****************************/
    /*   Compiler sharred services  */
    /*****************************/
    // this part prepare the bits access macros
    public virtual void HeaderDefines()
    {
            foreach (PLC_BIT_SYMBOL lbit in Bits)
            {
                // The outer loop only detects whether any bit lies in a non-expanded address
                // space; the inner loop then writes all macros at once and the break stops the
                // header from being emitted twice.
                if (!ExpandBit(lbit.SymbolName))
                {
                    // generate header only if we are not expanding any of the bits macros
                    // we may expand one address space, but not all
                    swH.WriteLine();
                    swH.WriteLine("/**");
                    swH.WriteLine(" *  PLC bits access");
                    swH.WriteLine(" *  The following macro regulate the bits access");
                    swH.WriteLine(" *  as generated, macro will expand as direct bit access like : bitname = value");
                    swH.WriteLine(" *  you can change this if you need to access bit by functions :");
                    swH.WriteLine(" *  comment the $plcAssign_xxx and $plcAssignBit_xxx statement");
                    swH.WriteLine(" *  and provide external functions");
                    swH.WriteLine(" */");
                    swH.WriteLine();
                    foreach (PLC_BIT_SYMBOL bit in Bits)
                    {
                        if (!ExpandBit(bit.SymbolName))
                        {
                            // Each bit gets get, assign, set and clear macros; set and clear
                            // expand through the assign macro.
                            swH.WriteLine("#define $plcGetBit_{0} {1}", bit.SymbolName, BitSyntaxName(bit.SymbolName));
                            swH.WriteLine("#define $plcAssignBit_{0}(x) {1} = x", bit.SymbolName, BitSyntaxName(bit.SymbolName));
                            swH.WriteLine("#define $plcSetBit_{0} $plcAssignBit_{0}(true)", bit.SymbolName);
                            swH.WriteLine("#define $plcClearBit_{0} $plcAssignBit_{0}(false)", bit.SymbolName);
                        }
                    }
                    break;
                }
            }
    }
    public virtual void HeaderGlobals()
    {
            swH.WriteLine();
            swH.WriteLine("/** PLC globals */");
            foreach (PLC_VAR_SYMBOL var in Vars)
            {
                if (var.varUnsigned)
                { swH.WriteLine("unsigned int{0} {1};", var.varSize, VarSyntaxName(var.SymbolName)); }
                else
                { swH.WriteLine("int{0} {1};", var.varSize, VarSyntaxName(var.SymbolName)); }
            }
    }

}   // class PLC_COMPILER_C : PLC_COMPILER 

class PLC_COMPILER_VM : PLC_COMPILER
{
    private TextWriter swMain;

    public PLC_COMPILER_VM(TextWriter OutputMain)
    {
        swMain = OutputMain;
    }

    /*****************************/
    /*   Syntax name services   */
    /*****************************/
    // each compiler has some specific syntax names
    // VM just add bit number after bit name

    // here we take the bit name, and we return it as VAR:#BIT
    public override string BitSyntaxName(string Name)
    {
        foreach (PLC_BIT_SYMBOL bit in Bits)
        {
            if (bit.Match(Name))
            {
                return String.Format("{0}:#{1}", bit.varName, bit.bitName);
            }
        }
        // An unknown bit yields the CompileError text in place of a name, which then appears in
        // the output.
        return CompileError(String.Format("unknow Bit {0}", Name));
    }

    /*****************************/
    /*  VM Code generation       */
    /*****************************/
    /* 
     * Low level code generators for vmpic
     */
    public void vmWriteLine(string mnemonic, string argument, string comment)
    {
        // Null or empty comment omits the trailing comment column.
        if (String.IsNullOrEmpty(comment))
        {
            swMain.WriteLine("\t\t{0}\t{1}", mnemonic, argument);
        }
        else
        {
            swMain.WriteLine("\t\t{0}\t{1}\t\t{2}",mnemonic, argument, comment);
        }
        return;
    }
    public void vmComment(string msg)
    {
	    swMain.WriteLine("; {0}", msg);
	    return;
    }
    public void vmWarning(string msg)
    {
	    Console.WriteLine("Warning : {0}",msg);
	    swMain.WriteLine("; !!! Warning : {0}",msg);                                                                    
	    return;
    }
    public void vmError(string msg)
    {
	    Console.WriteLine("*ERROR* {0}", msg);
	    // Errors are written without the leading semicolon used by comments and warnings.
	    swMain.WriteLine("!!! Error : {0}",msg);
	    return;
    }

    public void vmInitVar(string varName, int value, string comment)
    {
        vmWarning("This code will be called once PLC run");
        return;
    }
    public void vmLabel(string label)
    {
	    // No newline is written, so the next instruction follows the label on the same line.
	    swMain.Write("{0}:",label);
	    return;
    }

    public void vmSetBit(string bitName, string comment)
    {
        vmWriteLine("vmSetBit", BitSyntaxName(bitName), comment);
    }
    public void vmSetBit(string bitName)
    {
        vmSetBit(bitName, "");
                   
    }
    public void vmClearBit(string bitName, string comment)
    {
        vmWriteLine("vmClearBit", BitSyntaxName(bitName), comment);
    }
    public void vmClearBit(string bitName)
    {
        vmClearBit(bitName, "");
    }
    public void vmGetBit(string bitName, string comment)
    {
        vmWriteLine("vmGetBit", BitSyntaxName(bitName), comment);
    }
    public void vmGetBit(string bitName)
    {
        vmGetBit(bitName, "");
    }
    public void vmPutBit(string bitName, string comment)
    {
        vmWriteLine("vmPutBit", BitSyntaxName(bitName), comment);
    }
    public void vmPutBit(string bitName)
    {
       vmPutBit(bitName,"");
    }
    public void vmSkipIfBitSet(string bitName,string comment)
    {
        vmWriteLine("vmSkipIfBitSet", BitSyntaxName(bitName), comment);
    }
    public void vmSkipIfBitSet(string bitName)
    {
        vmSkipIfBitSet(bitName, "");
    }
    public void vmSkipIfBitClear(string bitName, string comment)
    {
        vmWriteLine("vmSkipIfBitClear", BitSyntaxName(bitName), comment);
    }
    public void vmSkipIfBitClear(string bitName)
    {
        vmSkipIfBitClear(bitName, "");
    }

    public void vmClear(string varDest)
    {
        vmClear(varDest, "");
    }
    public void vmClear(string varDest, string comment)
    {
        vmWriteLine("vmClear", varDest, comment);
    }
    public void vmLoadA(int value)
    {
        vmLoadA(value, "");
    }
    public void vmLoadA(string varSrc)
    {
        vmLoadA(varSrc, "");
    }
    /// <summary>
    /// Literal loads use a separate mnemonic from loads of a named var.
    /// </summary>
    public void vmLoadA(int value, string comment)
    {
        vmWriteLine("vmLoadLiteralA", value.ToString(), comment);
    }
    public void vmLoadA(string varSrc, string comment)
    {
        vmWriteLine("vmLoadA", varSrc, comment);
    }
    public void vmLoadB(int value)
    {
        vmLoadB(value, "");
    }
    public void vmLoadB(string varSrc)
    {
        vmLoadB(varSrc, "");
    }
    public void vmLoadB(int value, string comment)
    {
        vmWriteLine("vmLoadLiteralB", value.ToString(), comment);
    }
    public void vmLoadB(string varSrc, string comment)
    {
        vmWriteLine("vmLoadB", varSrc, comment);
    }
    public void vmLoadR(int value)
    {
        vmLoadR(value, "");
    }
    public void vmLoadR(string varSrc)
    {
        vmLoadR(varSrc, "");
    }
    public void vmLoadR(int value, string comment)
    {
        vmWriteLine("vmLoadLiteralR", value.ToString(), comment);
    }
    public void vmLoadR(string varSrc, string comment)
    {
        vmWriteLine("vmLoadR", varSrc, comment);
    }

    public void vmStoreR(string varDest)
    {
        vmStoreR(varDest, "");
    }
    public void vmStoreR(string varDest, string comment)
    {
        vmWriteLine("vmStoreR", varDest, comment);
    }
    public void vmSub(string varDest)
    {
        vmSub(varDest, "");
    }
    public void vmSub(string varDest, string comment)
    {
        vmWriteLine("vmSub", varDest, comment);
    }
    public void vmInc(string varDest)
    {
        vmInc(varDest, "");
    }
    public void vmInc(string varDest, string comment)
    {
        vmWriteLine("vmInc", varDest, comment);
    }
    public void vmIncTmr(string varDest)
    {
        vmIncTmr(varDest, "");
    }
    public void vmIncTmr(string varDest, string comment)
    {
        vmWriteLine("vmIncTmr", varDest, comment);
    }

    public void vmSkipIfFlagSet(string flags)
    {
        vmSkipIfFlagSet(flags, "");
    }
    public void vmSkipIfFlagSet(string flags, string comment)
    {
        vmWriteLine("vmSkipIfFlagSet", flags, comment);
    }
    public void vmGoto(string label)
    {
        vmGoto(label, "");
    }
    public void vmGoto(string label, string comment)
    {
        vmWriteLine("vmGoto", label, comment);
    }
}
