/*
 * Reads the error code left by the last platform call through Marshal.GetLastWin32Error, returns
 * it as a decimal string, and names a set of integer codes for comparing against it.
 * Marshal.GetLastWin32Error only reports a value for platform calls declared to set the last
 * error; for others, the result does not come from that call.
 */
using System.Runtime.InteropServices;

static class NativeErrorCodes {
	/// <summary>
	/// The code is read fresh on every access, so read it right after the failing call, before
	/// another interop call can replace it.
	/// </summary>
	public static int LastWin32Error {
		get {
			return Marshal.GetLastWin32Error();
		}
	}

	public static string DisplayText {
		get {
			// Gives the number as plain digits, for example 110 becomes "110", with no name or
			// message attached.
			return NativeErrorCodes.LastWin32Error.ToString();
		}
	}

	/// <summary>
	/// Each constant's value equals the number in its name, except for the two Alt names, which
	/// repeat values that other constants also hold.
	/// </summary>
	public const int Code35 = 35;

	public const int Code36 = 36;

	public const int Code37 = 37;

	public const int Code38 = 38;

	public const int Code39 = 39;

	public const int Code40 = 40;

	/// <summary>
	/// Declared between Code40 and Code42 but holding 11, the same value as Code11, so the two
	/// compare equal and a switch cannot list both as separate case labels; no constant in the
	/// class holds 41.
	/// </summary>
	public const int Code11Alt = 11;

	public const int Code42 = 42;

	public const int Code43 = 43;

	public const int Code44 = 44;

	public const int Code45 = 45;

	public const int Code46 = 46;

	public const int Code47 = 47;

	public const int Code48 = 48;

	public const int Code49 = 49;

	public const int Code50 = 50;

	public const int Code51 = 51;

	public const int Code52 = 52;

	public const int Code53 = 53;

	public const int Code54 = 54;

	public const int Code55 = 55;

	public const int Code56 = 56;

	public const int Code57 = 57;

	/// <summary>
	/// Holds 35, the same value as Code35, so comparisons cannot tell the two apart; no constant in
	/// the class holds 58.
	/// </summary>
	public const int Code35Alt = 35;

	public const int Code59 = 59;

	public const int Code60 = 60;

	public const int Code61 = 61;

	public const int Code62 = 62;

	public const int Code63 = 63;

	public const int Code64 = 64;

	public const int Code65 = 65;

	public const int Code66 = 66;

	public const int Code67 = 67;

	public const int Code68 = 68;

	public const int Code69 = 69;

	public const int Code70 = 70;

	public const int Code71 = 71;

	public const int Code72 = 72;

	public const int Code73 = 73;

	public const int Code74 = 74;

	public const int Code75 = 75;

	public const int Code76 = 76;

	public const int Code77 = 77;

	public const int Code78 = 78;

	public const int Code79 = 79;

	public const int Code80 = 80;

	public const int Code81 = 81;

	public const int Code82 = 82;

	public const int Code83 = 83;

	public const int Code84 = 84;

	public const int Code85 = 85;

	public const int Code86 = 86;

	public const int Code87 = 87;

	public const int Code88 = 88;

	public const int Code89 = 89;

	public const int Code90 = 90;

	public const int Code91 = 91;

	public const int Code92 = 92;

	public const int Code93 = 93;

	public const int Code94 = 94;

	public const int Code95 = 95;

	public const int Code96 = 96;

	public const int Code97 = 97;

	public const int Code98 = 98;

	public const int Code99 = 99;

	public const int Code100 = 100;

	public const int Code101 = 101;

	public const int Code102 = 102;

	public const int Code103 = 103;

	public const int Code104 = 104;

	public const int Code105 = 105;

	public const int Code106 = 106;

	public const int Code107 = 107;

	public const int Code108 = 108;

	public const int Code109 = 109;

	public const int Code110 = 110;

	public const int Code111 = 111;

	public const int Code112 = 112;

	public const int Code113 = 113;

	public const int Code114 = 114;

	public const int Code115 = 115;

	public const int Code116 = 116;

	public const int Code117 = 117;

	public const int Code118 = 118;

	public const int Code119 = 119;

	public const int Code120 = 120;

	public const int Code121 = 121;

	public const int Code122 = 122;

	public const int Code123 = 123;

	public const int Code124 = 124;

	public const int Code125 = 125;

	public const int Code126 = 126;

	public const int Code127 = 127;

	public const int Code128 = 128;

	public const int Code129 = 129;

	public const int Code130 = 130;

	public const int Code131 = 131;

	public const int Code132 = 132;

	public const int Code133 = 133;

	/// <summary>
	/// The constants 1 to 34 are declared after the 35 to 133 range above, so they are not in
	/// numeric order.
	/// </summary>
	public const int Code1 = 1;

	public const int Code2 = 2;

	public const int Code3 = 3;

	public const int Code4 = 4;

	public const int Code5 = 5;

	public const int Code6 = 6;

	public const int Code7 = 7;

	public const int Code8 = 8;

	public const int Code9 = 9;

	public const int Code10 = 10;

	public const int Code11 = 11;

	public const int Code12 = 12;

	public const int Code13 = 13;

	public const int Code14 = 14;

	public const int Code15 = 15;

	public const int Code16 = 16;

	public const int Code17 = 17;

	public const int Code18 = 18;

	public const int Code19 = 19;

	public const int Code20 = 20;

	public const int Code21 = 21;

	public const int Code22 = 22;

	public const int Code23 = 23;

	public const int Code24 = 24;

	public const int Code25 = 25;

	public const int Code26 = 26;

	public const int Code27 = 27;

	public const int Code28 = 28;

	public const int Code29 = 29;

	public const int Code30 = 30;

	public const int Code31 = 31;

	public const int Code32 = 32;

	public const int Code33 = 33;

	/// <summary>
	/// These are compile-time constants, so code that uses them embeds the number itself, and
	/// changing a value here requires rebuilding that code.
	/// </summary>
	public const int Code34 = 34;
}
