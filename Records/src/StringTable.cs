using System.Globalization;

namespace TextResources {
    /// <summary>
    /// Every accessor follows one pattern: read the slot, and only when it is still null build the
    /// entry and store it. A filled slot is never cleared, so each entry is formatted at most once
    /// per thread that sees it empty, and every call after that returns the stored string.
    /// </summary>
    internal static class StringTable {
        /// <summary>
        /// One slot per entry, read before decoding; the entry's number is the slot.
        /// </summary>
        private static readonly string[] Cache = new string[136];
        /// <summary>
        /// The null check works only because DecodeString never returns null. Its result always
        /// begins with "#", so a filled slot can never be mistaken for an empty one. The index
        /// written in the name, the slot read and the index passed to DecodeString must be the same
        /// number. If one of them drifts, an accessor returns another entry's marker.
        /// </summary>
        public static string GetString000() { return Cache[0] ?? DecodeString(0); }
        public static string GetString001() { return Cache[1] ?? DecodeString(1); }
        public static string GetString002() { return Cache[2] ?? DecodeString(2); }
        public static string GetString003() { return Cache[3] ?? DecodeString(3); }
        public static string GetString004() { return Cache[4] ?? DecodeString(4); }
        public static string GetString005() { return Cache[5] ?? DecodeString(5); }
        public static string GetString006() { return Cache[6] ?? DecodeString(6); }
        public static string GetString007() { return Cache[7] ?? DecodeString(7); }
        public static string GetString008() { return Cache[8] ?? DecodeString(8); }
        public static string GetString009() { return Cache[9] ?? DecodeString(9); }
        public static string GetString010() { return Cache[10] ?? DecodeString(10); }
        public static string GetString011() { return Cache[11] ?? DecodeString(11); }
        public static string GetString012() { return Cache[12] ?? DecodeString(12); }
        public static string GetString013() { return Cache[13] ?? DecodeString(13); }
        public static string GetString014() { return Cache[14] ?? DecodeString(14); }
        public static string GetString015() { return Cache[15] ?? DecodeString(15); }
        public static string GetString016() { return Cache[16] ?? DecodeString(16); }
        public static string GetString017() { return Cache[17] ?? DecodeString(17); }
        public static string GetString018() { return Cache[18] ?? DecodeString(18); }
        public static string GetString019() { return Cache[19] ?? DecodeString(19); }
        public static string GetString020() { return Cache[20] ?? DecodeString(20); }
        public static string GetString021() { return Cache[21] ?? DecodeString(21); }
        public static string GetString022() { return Cache[22] ?? DecodeString(22); }
        public static string GetString023() { return Cache[23] ?? DecodeString(23); }
        public static string GetString024() { return Cache[24] ?? DecodeString(24); }
        public static string GetString025() { return Cache[25] ?? DecodeString(25); }
        public static string GetString026() { return Cache[26] ?? DecodeString(26); }
        public static string GetString027() { return Cache[27] ?? DecodeString(27); }
        public static string GetString028() { return Cache[28] ?? DecodeString(28); }
        public static string GetString029() { return Cache[29] ?? DecodeString(29); }
        public static string GetString030() { return Cache[30] ?? DecodeString(30); }
        public static string GetString031() { return Cache[31] ?? DecodeString(31); }
        public static string GetString032() { return Cache[32] ?? DecodeString(32); }
        public static string GetString033() { return Cache[33] ?? DecodeString(33); }
        public static string GetString034() { return Cache[34] ?? DecodeString(34); }
        public static string GetString035() { return Cache[35] ?? DecodeString(35); }
        public static string GetString036() { return Cache[36] ?? DecodeString(36); }
        public static string GetString037() { return Cache[37] ?? DecodeString(37); }
        public static string GetString038() { return Cache[38] ?? DecodeString(38); }
        public static string GetString039() { return Cache[39] ?? DecodeString(39); }
        public static string GetString040() { return Cache[40] ?? DecodeString(40); }
        public static string GetString041() { return Cache[41] ?? DecodeString(41); }
        public static string GetString042() { return Cache[42] ?? DecodeString(42); }
        public static string GetString043() { return Cache[43] ?? DecodeString(43); }
        public static string GetString044() { return Cache[44] ?? DecodeString(44); }
        public static string GetString045() { return Cache[45] ?? DecodeString(45); }
        public static string GetString046() { return Cache[46] ?? DecodeString(46); }
        public static string GetString047() { return Cache[47] ?? DecodeString(47); }
        public static string GetString048() { return Cache[48] ?? DecodeString(48); }
        public static string GetString049() { return Cache[49] ?? DecodeString(49); }
        public static string GetString050() { return Cache[50] ?? DecodeString(50); }
        public static string GetString051() { return Cache[51] ?? DecodeString(51); }
        public static string GetString052() { return Cache[52] ?? DecodeString(52); }
        public static string GetString053() { return Cache[53] ?? DecodeString(53); }
        public static string GetString054() { return Cache[54] ?? DecodeString(54); }
        public static string GetString055() { return Cache[55] ?? DecodeString(55); }
        public static string GetString056() { return Cache[56] ?? DecodeString(56); }
        public static string GetString057() { return Cache[57] ?? DecodeString(57); }
        public static string GetString058() { return Cache[58] ?? DecodeString(58); }
        public static string GetString059() { return Cache[59] ?? DecodeString(59); }
        public static string GetString060() { return Cache[60] ?? DecodeString(60); }
        public static string GetString061() { return Cache[61] ?? DecodeString(61); }
        public static string GetString062() { return Cache[62] ?? DecodeString(62); }
        public static string GetString063() { return Cache[63] ?? DecodeString(63); }
        public static string GetString064() { return Cache[64] ?? DecodeString(64); }
        public static string GetString065() { return Cache[65] ?? DecodeString(65); }
        public static string GetString066() { return Cache[66] ?? DecodeString(66); }
        public static string GetString067() { return Cache[67] ?? DecodeString(67); }
        public static string GetString068() { return Cache[68] ?? DecodeString(68); }
        public static string GetString069() { return Cache[69] ?? DecodeString(69); }
        public static string GetString070() { return Cache[70] ?? DecodeString(70); }
        public static string GetString071() { return Cache[71] ?? DecodeString(71); }
        public static string GetString072() { return Cache[72] ?? DecodeString(72); }
        public static string GetString073() { return Cache[73] ?? DecodeString(73); }
        public static string GetString074() { return Cache[74] ?? DecodeString(74); }
        public static string GetString075() { return Cache[75] ?? DecodeString(75); }
        public static string GetString076() { return Cache[76] ?? DecodeString(76); }
        public static string GetString077() { return Cache[77] ?? DecodeString(77); }
        public static string GetString078() { return Cache[78] ?? DecodeString(78); }
        public static string GetString079() { return Cache[79] ?? DecodeString(79); }
        public static string GetString080() { return Cache[80] ?? DecodeString(80); }
        public static string GetString081() { return Cache[81] ?? DecodeString(81); }
        public static string GetString082() { return Cache[82] ?? DecodeString(82); }
        public static string GetString083() { return Cache[83] ?? DecodeString(83); }
        public static string GetString084() { return Cache[84] ?? DecodeString(84); }
        public static string GetString085() { return Cache[85] ?? DecodeString(85); }
        public static string GetString086() { return Cache[86] ?? DecodeString(86); }
        public static string GetString087() { return Cache[87] ?? DecodeString(87); }
        public static string GetString088() { return Cache[88] ?? DecodeString(88); }
        public static string GetString089() { return Cache[89] ?? DecodeString(89); }
        public static string GetString090() { return Cache[90] ?? DecodeString(90); }
        public static string GetString091() { return Cache[91] ?? DecodeString(91); }
        public static string GetString092() { return Cache[92] ?? DecodeString(92); }
        public static string GetString093() { return Cache[93] ?? DecodeString(93); }
        public static string GetString094() { return Cache[94] ?? DecodeString(94); }
        public static string GetString095() { return Cache[95] ?? DecodeString(95); }
        public static string GetString096() { return Cache[96] ?? DecodeString(96); }
        public static string GetString097() { return Cache[97] ?? DecodeString(97); }
        public static string GetString098() { return Cache[98] ?? DecodeString(98); }
        public static string GetString099() { return Cache[99] ?? DecodeString(99); }
        public static string GetString100() { return Cache[100] ?? DecodeString(100); }
        public static string GetString101() { return Cache[101] ?? DecodeString(101); }
        public static string GetString102() { return Cache[102] ?? DecodeString(102); }
        public static string GetString103() { return Cache[103] ?? DecodeString(103); }
        public static string GetString104() { return Cache[104] ?? DecodeString(104); }
        public static string GetString105() { return Cache[105] ?? DecodeString(105); }
        public static string GetString106() { return Cache[106] ?? DecodeString(106); }
        public static string GetString107() { return Cache[107] ?? DecodeString(107); }
        public static string GetString108() { return Cache[108] ?? DecodeString(108); }
        public static string GetString109() { return Cache[109] ?? DecodeString(109); }
        public static string GetString110() { return Cache[110] ?? DecodeString(110); }
        public static string GetString111() { return Cache[111] ?? DecodeString(111); }
        public static string GetString112() { return Cache[112] ?? DecodeString(112); }
        public static string GetString113() { return Cache[113] ?? DecodeString(113); }
        public static string GetString114() { return Cache[114] ?? DecodeString(114); }
        public static string GetString115() { return Cache[115] ?? DecodeString(115); }
        public static string GetString116() { return Cache[116] ?? DecodeString(116); }
        public static string GetString117() { return Cache[117] ?? DecodeString(117); }
        public static string GetString118() { return Cache[118] ?? DecodeString(118); }
        public static string GetString119() { return Cache[119] ?? DecodeString(119); }
        public static string GetString120() { return Cache[120] ?? DecodeString(120); }
        public static string GetString121() { return Cache[121] ?? DecodeString(121); }
        public static string GetString122() { return Cache[122] ?? DecodeString(122); }
        /// <summary>
        /// This accessor reads the last slot, 135, which the array length of 136 just reaches. A
        /// slot with no accessor here is still filled the same way if DecodeString is called with
        /// its index.
        /// </summary>
        public static string GetString135() { return Cache[135] ?? DecodeString(135); }
        /// <summary>
        /// The packed block and its decoder are not part of this source, so no entry's text is
        /// here. Each entry gets a marker in its place: not its text, the same on every call and
        /// different for every entry, so that comparing one entry with another still tells them
        /// apart. A step that needs the real text stops there.
        /// </summary>
        private static string DecodeString(int index)
        {
            // The assignment expression both stores the marker and returns it, so the value handed
            // back is the one cached. The "000" format pads to three digits: 0 gives "#000", 7
            // gives "#007", 42 gives "#042" and 135 gives "#135". Indices of 1000 or more would
            // simply print wider, as in "#1000", and would stay distinct. InvariantCulture keeps
            // the digits and the result the same under any current culture, so a marker never
            // changes with the thread's settings. Two threads that find the same slot empty may
            // each build a marker and store it. Both build equal text, so a caller gets the same
            // value whichever store lands last. An index outside the array throws here when the
            // store is attempted, and nothing is cached.
            return Cache[index] = "#" + index.ToString("000", CultureInfo.InvariantCulture);
        }
    }
}
