/*
 * Turns high-level control operations into lines of virtual-machine assembly text written to the
 * console. VM_COMPILER keeps two lookup tables: VM_OP entries, each mapping an opcode id to a hex
 * value and a mnemonic template, and VM_BIT_INFO entries, each mapping a symbolic bit name to its
 * assembly operand. Operations such as INCREMENT and ASSIGN check their operands, confirm through
 * RequestOP that the opcode is registered, then Op finds the entry and VM_OP.Generate writes the
 * line. Mnemo0_1 must be called to register the real opcodes, and Reset must be called before bit
 * lookups so the built-in status bits exist.
 */
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// One opcode table entry: fop is the id used for lookup, fbin is the value printed in hex, and
/// fgenLine is a format template for the readable mnemonic.
/// </summary>
class VM_OP
{
  public VM_OP(int op, int bin, string genLine)
  {
    fop = op;
    fbin = bin;
    fgenLine = genLine;
    fused = false;
  }

  public bool Match(int op)
  {
    return fop == op;
  }

  /// <summary>
  /// Writes one line: an optional popped label, the opcode as four hex digits, the arguments joined
  /// by commas, then " ; " and the template filled with the same arguments. Example: fbin 6, args
  /// ["count"], no pending label gives "          0006, count ; INC count".
  /// </summary>
  public void Generate(VM_COMPILER vmc, TextWriter sw, string[] args)
  {
    int i;

    string argstring = new string('\0', 1);
    string buffer = new string('\0', 1);

    argstring = "";
    // Builds one placeholder per argument, such as ", {0}, {1}" for two; with no arguments it
    // stays empty and nothing is written after the opcode.
    for (i = 0; i <= args.Length - 1; i++)
    {
      argstring = argstring + ", {" + i + "}";
    }

    // A pending label is taken only once, because PopLabel clears NeedsToPopLabel; without one the
    // opcode is indented by fixed spaces instead.
    if (vmc.NeedsToPopLabel)
    {
      buffer = vmc.PopLabel();
      sw.Write("{0}: {1:x4}", buffer, fbin);
    }
    else
    {
      sw.Write("          {0:x4}", fbin);
    }

    sw.Write(argstring, args);
    sw.Write(" ; ");
    sw.WriteLine(fgenLine, args);
  }

  private int fop;
  private int fbin;
  private string fgenLine;
  private bool fimplemented;
  private bool fused;
}

/// <summary>
/// Pairs a symbolic bit name with the operand text the assembler uses for it.
/// </summary>
class VM_BIT_INFO
{
  public VM_BIT_INFO(string bitName, string assemblyName)
  {
    FbitName = bitName;
    FassemblyName = assemblyName;
  }

  public bool Match(string name)
  {
    // The comparison ignores case under the invariant culture, so "$CARRY" matches "$carry".
    return string.Equals(FbitName, name, StringComparison.InvariantCultureIgnoreCase);
  }

  public string AssemblyName()
  {
    string _functionReturnValue = null;
    _functionReturnValue = FassemblyName;
    return _functionReturnValue;
  }

  public string BitName()
  {
    return FbitName;
  }

  private string FbitName;
  private string FassemblyName;
}

class VM_COMPILER
{
  public VM_COMPILER()
  {
    ConvertIfElse = true;

    // The -1 entry is the sentinel that FindOp returns when no opcode matches; RequestOP and Op
    // test for it with Match(-1). The -2 entry holds a label template.
    mnemo.Add(new VM_OP(-1, -1, "*!!! Unknown op !!!* {0} {1} {2} {3} {4}"));
    mnemo.Add(new VM_OP(-2, -2, "{0}:"));
  }

  public int LDversion()
  {
    int _functionReturnValue = 0;
    _functionReturnValue = 2;
    return _functionReturnValue;
  }

  /// <summary>
  /// Ops 4 and 5 share the MOVE template: ASSIGN uses 4 for a literal source and 5 for a variable
  /// source.
  /// </summary>
  public void Mnemo0_1()
  {
    mnemo.Add(new VM_OP(1, 1, "SETBIT {0}"));
    mnemo.Add(new VM_OP(2, 2, "CLEARBIT {0}"));
    mnemo.Add(new VM_OP(3, 3, "COPYBIT {0}, {1}"));
    mnemo.Add(new VM_OP(50, 50, "IF {0} THEN "));
    mnemo.Add(new VM_OP(51, 51, "IF NOT {0} THEN"));
    mnemo.Add(new VM_OP(6, 6, "INC {0}"));
    mnemo.Add(new VM_OP(5, 5, "MOVE {0}, {1}"));
    mnemo.Add(new VM_OP(4, 4, "MOVE {0}, {1}"));
    mnemo.Add(new VM_OP(60, 60, "ELSE"));
    mnemo.Add(new VM_OP(61, 61, "END IF"));
    mnemo.Add(new VM_OP(63, 63, "GOTO {0}"));
    mnemo.Add(new VM_OP(64, 64, "SkipIfBitSet {0}"));
    mnemo.Add(new VM_OP(65, 65, "SkipIfBitClear {0}"));
  }

  public void Mnemo2_0()
  {
  }

  public void Oops(string msg)
  {
    Console.WriteLine("Oops : {0}", msg);
  }

  /// <summary>
  /// Adjusts the indent level and clamps it at zero, so with indentCount 1, Indent(-3) leaves 0.
  /// </summary>
  public void Indent(int count)
  {
    indentCount = indentCount + count;
    if (indentCount < 0)
    {
      indentCount = 0;
    }
  }

  public void Comment(string msg)
  {
    Console.WriteLine("                            ; {0}", msg);
  }

  public void Warning(string msg)
  { }

  //==
  //== CompileError
  //== Displays error message
  //==**********************************************************************
  public void CompileError(string msg)
  {
    Console.WriteLine("*ERROR* {0}", msg);
  }

  /// <summary>
  /// True when the opcode has an entry; a miss is detected by FindOp handing back the -1 sentinel.
  /// </summary>
  public bool RequestOP(int op)
  {
    bool _functionReturnValue = false;
    VM_OP OP = null;
    OP = FindOp(op);
    if (OP.Match(-1))
    {
      _functionReturnValue = false;
    }
    else
    {
      _functionReturnValue = true;
    }
    return _functionReturnValue;
  }

  //==
  // Clean compiler
  //==**********************************************************************
  public void Reset()
  {
    // Clears the bit table and restarts allocation at $Bits0:#0; the opcode table, label counters
    // and if_labels are left as they are.
    BitAllocationCounter = 0;
    indentCount = 0;
    bits.Clear();
    // The built-in status and system bits are re-added after the clear, so they always come first
    // in lookups and in the dump.
    AddBitInfo("$carry", "vmStatus:#Carry");
    AddBitInfo("$zero", "vmStatus:#Zero");
    AddBitInfo("$negative", "vmStatus:#Neg");
    AddBitInfo("$mcr", "vmSysBits:#Mcr");
    AddBitInfo("$rung_top", "vmSysBits:#RungTop");
    AddBitInfo("$Bit", "vmSysBits:#Bit");
  }

  public string GenSymbOneShot()
  {
    string _functionReturnValue = null;
    int save;
    // Post-increment numbers symbols from zero in hex: the first call gives "$oneShot_0", the
    // sixteenth "$oneShot_f", then "$oneShot_10".
    save = GenSymbCountOneShot++;
    _functionReturnValue = "$oneShot_" + save.ToString("x");
    return _functionReturnValue;
  }

  //==
  // END of IF ELSE
  // example $if_5
  //== Generate a unique symbol for IF ELSE ENDIF
  //== prefix   = "$if_" 
  //*************************************************
  public string GenLabelOneShot(string prefix)
  {
    string _functionReturnValue = null;
    int save;
    _functionReturnValue = "";

    save = LabelCountOneShot;
    LabelCountOneShot = LabelCountOneShot + 1;
    _functionReturnValue = prefix + save.ToString("x");
    return _functionReturnValue;
  }

  public string PopLabel()
  {
    // returns first_if_label
    string _functionReturnValue = null;
    // The flag is cleared before the pop, so it is reset even when the list is empty and the error
    // text is returned.
    NeedsToPopLabel = false;
    if (if_labels.Count > 0)
    {
      // Takes the last entry, so if_labels behaves as a stack; Remove drops the first entry equal
      // to that label, which is the last one only when the labels are distinct.
      _functionReturnValue = if_labels[if_labels.Count - 1];
      if_labels.Remove(_functionReturnValue);
    } //Pop
    else
    {
      //error: calling IF_ELSE_ENDIF then IF_ELSE_ENDIF
      _functionReturnValue = "*ERROR* nested if else endif";
    }
    return _functionReturnValue;
  }

  /// <summary>
  /// Packs eight bits per byte: with BitAllocationCounter at 10 the bit gets "$Bits1:#2". A name
  /// already present, compared without case, is skipped and the counter is not advanced.
  /// </summary>
  public void AllocateBit(string bitName)
  {
    int byteCount;
    int bitCount;
    if (!IsBitAllocated(bitName))
    {
      byteCount = BitAllocationCounter / 8;
      bitCount = BitAllocationCounter % 8;
      BitAllocationCounter = BitAllocationCounter + 1;
      AddBitInfo(bitName, string.Format("$Bits{0}:#{1}", byteCount, bitCount));
    }
  }

  public string AllocateBitOneShot(string prefix)
  {
    string _functionReturnValue = null;
    int i = 0;
    // Probes "$prefix_0", "$prefix_1" and so on for the first free name; with "$os_0" and "$os_1"
    // taken, prefix "os" returns "$os_2" and allocates it.
    while (IsBitAllocated(string.Format("${0}_{1}", prefix, i))) { i++; }
    _functionReturnValue = string.Format("${0}_{1}", prefix, i);
    AllocateBit(_functionReturnValue);
    return _functionReturnValue;
  }

  public void AddBitInfo(string bitName, string assemblyName)
  {
    // No duplicate check here; lookups take the first match, so an earlier entry with the same
    // name wins.
    bits.Add(new VM_BIT_INFO(bitName, assemblyName));
  }

  public string BitAssemblyName(string bitName)
  {
    string _functionReturnValue = null;

    foreach (VM_BIT_INFO VBI in bits)
    {
        if (VBI.Match(bitName))
        {
            _functionReturnValue = VBI.AssemblyName();
            return _functionReturnValue;
        }
    }
    // An unknown bit yields error text that ends up inside the emitted line instead of throwing.
    _functionReturnValue = "*ERROR* unknow bit " + bitName;

    return _functionReturnValue;
  }

  public void DumpBitsTable(TextWriter sw)
  {

    sw.WriteLine(";=== Bits Table ===");
    // Entries are listed in insertion order: built-ins first, then allocated bits.
    foreach(VM_BIT_INFO VBI in bits)
      {
        sw.WriteLine("; {0} = {1}", VBI.BitName(), VBI.AssemblyName());
      }
  }

  public void vmInitVar(string varName, int value, string comment)
  {
    // The name, value and comment arguments are not used; only the fixed comment line is written.
    Comment("This code will be called once PLC run");
  }

  public void vmLabel(string label)
  {
    Console.Write("{0}: ", label);
  }

  public void vmSetBit(string bitName, string comment)
  {
    // The vm* emitters write directly to the console, resolving bit names through BitAssemblyName;
    // they bypass the opcode table and any pending label.
    Console.WriteLine("{0} {1} ; {2}", "vmSetBit", BitAssemblyName(bitName), comment);
  }

  public void vmSetBit(string bitName)
  {
    vmSetBit(bitName, "");
  }

  public void vmClearBit(string bitName, string comment)
  {
    Console.WriteLine("{0} {1} ; {2}", "vmClearBit", BitAssemblyName(bitName), comment);
  }

  public void vmClearBit(string bitName)
  {
    vmClearBit(bitName, "");
  }

  public void vmGetBit(string bitName, string comment)
  {
    Console.WriteLine("{0} {1} ; {2}", "vmGetBit", BitAssemblyName(bitName), comment);
  }

  public void vmGetBit(string bitName)
  {
    vmGetBit(bitName, "");
  }

  public void vmPutBit(string bitName, string comment)
  {
    Console.WriteLine("{0} {1} ; {2}", "vmPutBit", BitAssemblyName(bitName), comment);
  }

  public void vmPutBit(string bitName)
  {
    vmPutBit(bitName, "");
  }

  public void vmSkipIfBitSet(string bitName, string comment)
  {
    Console.WriteLine("{0} {1} ; {2}", "vmSkipIfBitSet", BitAssemblyName(bitName), comment);
  }

  public void vmSkipIfBitSet(string bitName)
  {
    vmSkipIfBitSet(bitName, "");
  }

  public void vmSkipIfBitClear(string bitName, string comment)
  {
    Console.WriteLine("{0} {1} ; {2}", "vmSkipIfBitClear", BitAssemblyName(bitName), comment);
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
    // Variable-operand emitters pass the name through as written, with no table lookup.
    Console.WriteLine("{0} {1} ; {2}", "vmClear", varDest, comment);
  }

  public void vmLoadA(int value)
  {
    vmLoadA(value, "");
  }

  public void vmLoadA(string varSrc)
  {
    vmLoadA(varSrc, "");
  }

  public void vmLoadA(int value, string comment)
  {
    Console.WriteLine("{0} {1} ; {2}", "vmLoadA", value.ToString(), comment);
  }

  public void vmLoadA(string varSrc, string comment)
  {
    Console.WriteLine("{0} {1} ; {2}", "vmLoadA", varSrc, comment);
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
    Console.WriteLine("{0} {1} ; {2}", "vmLoadB", value.ToString(), comment);
  }

  public void vmLoadB(string varSrc, string comment)
  {
    Console.WriteLine("{0} {1} ; {2}", "vmLoadB", varSrc, comment);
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
    Console.WriteLine("{0} {1} ; {2}", "vmLoadR", value.ToString(), comment);
  }

  public void vmLoadR(string varSrc, string comment)
  {
    Console.WriteLine("{0} {1} ; {2}", "vmLoadR", varSrc, comment);
  }

  public void vmStoreR(string varDest)
  {
    vmStoreR(varDest, "");
  }

  public void vmStoreR(string varDest, string comment)
  {
    Console.WriteLine("{0} {1} ; {2}", "vmStoreR", varDest, comment);
  }

  public void vmSub(string varDest)
  {
    vmSub(varDest, "");
  }

  public void vmSub(string varDest, string comment)
  {
    Console.WriteLine("{0} {1} ; {2}", "vmSub", varDest, comment);
  }

  public void vmInc(string varDest)
  {
    vmInc(varDest, "");
  }

  public void vmInc(string varDest, string comment)
  {
    Console.WriteLine("{0} {1} ; {2}", "vmInc", varDest, comment);
  }

  public void vmIncTmr(string varDest)
  {
    vmIncTmr(varDest, "");
  }

  public void vmIncTmr(string varDest, string comment)
  {
    Console.WriteLine("{0} {1} ; {2}", "vmIncTmr", varDest, comment);
  }

  public void vmSkipIfFlagSet(string flags)
  {
    vmSkipIfFlagSet(flags, "");
  }

  public void vmSkipIfFlagSet(string flags, string comment)
  {
    Console.WriteLine("{0} {1} ; {2}", "vmSkipIfFlagSet", flags, comment);
  }

  public void vmGoto(string label)
  {
    vmGoto(label, "");
  }

  public void vmGoto(string label, string comment)
  {
    Console.WriteLine("{0} {1} ; {2}", "vmGoto", label, comment);
  }

  public void INCREMENT(string varName)
  {
    // Rejects a destination that Module1.IsNumber reports as a number, then requires opcode 6 to
    // be registered by Mnemo0_1.
    if (Module1.IsNumber(varName))
    {
      CompileError(string.Format("{0} is not a variable", varName));
    }
    else if (!RequestOP(6))
    {
      Oops("INCREMENT required");
    }
    else
    {
      Op(6, new string[] { varName });
    }
  }

  public void ASSIGN(string varName, int value)
  {
    if (Module1.IsNumber(varName))
    {
      CompileError(string.Format("{0} is not a variable", varName));
    }
    else if (!RequestOP(4))
    {
      Oops("SET_LITERAL_TO_VARIABLE required");
    }
    else
    {
      Op(4, new string[] { varName, value.ToString() });
    }
  }

  public void ASSIGN(string varName, string src)
  {
    if (Module1.IsNumber(varName))
    {
      CompileError(string.Format("{0} is not a variable", varName));
    }
    else if (Module1.IsNumber(src))
    {
      // A numeric source is routed to the literal overload; Convert.ToInt32 throws if the text is
      // not a valid Int32, such as a value above 2147483647.
      ASSIGN(varName, Convert.ToInt32(src));
    }
    else if (!RequestOP(5))
    {
      Oops("SET_VARIABLE_TO_VARIABLE required");
    }
    else
    {
      Op(5, new string[] { varName, src });
    }
  }

  public void IF_LES(string op1, int op2)
  {
    // Both comparison overloads only report an error and emit no code.
    CompileError(string.Format("Must implement  IF {0} < {1}", op1, op2));
  }

  public void IF_LES(string op1, string op2)
  {
    CompileError(string.Format("Must implement  IF {0} < {1}", op1, op2));
  }

  /// <summary>
  /// When true, the next Generate call prefixes its line with the label popped from if_labels.
  /// </summary>
  public bool NeedsToPopLabel;

  /// <summary>
  /// Returns the first entry whose id matches, so with duplicate ids the earliest registered wins.
  /// On the way it remembers the -1 entry, which is returned on a miss; asking for -1 returns that
  /// sentinel itself.
  /// </summary>
  protected VM_OP FindOp(int op)
  {
    VM_OP _functionReturnValue = null;
    VM_OP OP = null;
    VM_OP unknown = null;

    foreach (VM_OP OPco in mnemo)
    {
        OP = OPco;
        if (OP.Match(-1))
        {
            unknown = OPco;
        }
        if (OP.Match(op))
        {
            _functionReturnValue = OPco;
            return _functionReturnValue;
        }
    }
    _functionReturnValue = unknown;

    return _functionReturnValue;
  }

  /// <summary>
  /// Unlike BitAssemblyName, this returns null when the name is absent.
  /// </summary>
  protected VM_BIT_INFO FindBit1(string bitName)
  {
    VM_BIT_INFO _functionReturnValue = null;
    VM_BIT_INFO VBI = null;

    foreach (VM_BIT_INFO VBIco in bits)
    {
        VBI = VBIco;
        if (VBI.Match(bitName))
        {
            _functionReturnValue = VBIco;
            break;
        }
    }

    return _functionReturnValue;
  }

  protected bool IsBitAllocated(string bitName)
  {
    bool _functionReturnValue = false;
    VM_BIT_INFO VBI = null;
    foreach (VM_BIT_INFO VBIco in bits)
    {
        VBI = VBIco;

        if (VBI.Match(bitName))
        {
            _functionReturnValue = true;
            return _functionReturnValue;
        }
    }
    _functionReturnValue = false;
    return _functionReturnValue;
  }

  protected void Op(int op, string[] args)
  {
    VM_OP OP = null;
    OP = FindOp(op);
    if (OP.Match(-1))
    {
      // An unregistered opcode produces only this notice and no code line.
      Console.WriteLine("* Unknown : op = {0}", op);
    }
    else
    {
      // Output always goes to Console.Out, the same stream the vm* emitters use, so both kinds of
      // lines interleave in call order.
      OP.Generate(this, Console.Out, args);
    }
  }

  private readonly List<VM_OP> mnemo = new List<VM_OP>();
  private readonly List<VM_BIT_INFO> bits = new List<VM_BIT_INFO>();

  private int GenSymbCountOneShot;
  private int LabelCountOneShot;
  /// <summary>
  /// Used as a stack of pending labels that PopLabel takes from the end.
  /// </summary>
  private readonly List<string> if_labels = new List<string>();

  /// <summary>
  /// Counts bits allocated since the last Reset; it determines the next byte and bit position.
  /// </summary>
  private int BitAllocationCounter;
  private int indentCount;

  private bool ConvertIfElse;

}
