using System;

namespace ibm.pos.serviceobjects
{
	/// <summary>
	/// POS printer service object.
	/// </summary>
	public class POSPrinter : MarshalByRefObject
	{
	}

	/// <summary>
	/// Fiscal printer service object.
	/// </summary>
	public class FiscalPrinter : MarshalByRefObject
	{
	}

	/// <summary>
	/// Magnetic stripe reader service object.
	/// </summary>
	public class MSR : MarshalByRefObject
	{
	}

	/// <summary>
	/// POS keyboard service object.
	/// </summary>
	public class POSKeyboard : MarshalByRefObject
	{
	}

	/// <summary>
	/// Motion sensor service object.
	/// </summary>
	public class MotionSensor : MarshalByRefObject
	{
	}

	/// <summary>
	/// Magnetic ink character recognition reader service object.
	/// </summary>
	public class MICR : MarshalByRefObject
	{
	}

	/// <summary>
	/// Check scanner service object.
	/// </summary>
	public class CheckScanner : MarshalByRefObject
	{
	}

	/// <summary>
	/// Cash drawer service object.
	/// </summary>
	public class CashDrawer : MarshalByRefObject
	{
	}

	/// <summary>
	/// Scanner service object.
	/// </summary>
	public class Scanner : MarshalByRefObject
	{
	}

	/// <summary>
	/// Tone indicator service object.
	/// </summary>
	public class ToneIndicator : MarshalByRefObject
	{
	}

	/// <summary>
	/// Hard totals service object.
	/// </summary>
	public class HardTotals : MarshalByRefObject
	{
	}

	/// <summary>
	/// Line display service object.
	/// </summary>
	public class LineDisplay : MarshalByRefObject
	{
	}

	/// <summary>
	/// Keylock service object.
	/// </summary>
	public class Keylock : MarshalByRefObject
	{
	}

	/// <summary>
	/// Scale service object.
	/// </summary>
	public class Scale : MarshalByRefObject
	{
	}
}
