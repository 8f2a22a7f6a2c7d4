/*
 * Holds conversion settings for 20 register channels in static arrays and turns raw register
 * values into engineering values and display text. Channels 0–5 use a two-point linear map from a
 * raw range to an engineering range, and all other channels multiply the raw value by a factor.
 * The static constructor fills defaults through Reset, Load then overlays whatever keys the ini
 * file beside the executable provides, and Save writes every channel back in the same key format.
 * Value, Format, Fmt and Unit read the arrays; an out-of-range index falls back to the raw value
 * or an empty unit.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace WelvoNex
{
    /// <summary>
    /// 量程设定数据层。
    /// CH0~CH5：双点标定 原始零点/满度/工程零点/工程满度。
    /// 其余通道：倍数（工程值 = 原始值 × 倍数）。
    /// 设定保存在与 EXE 同目录的 RangeConfig.ini。
    /// </summary>
    internal static class RangeConfig
    {
        /// <summary>
        /// Length of every per-channel array; valid indexes run from 0 to COUNT−1.
        /// </summary>
        public const int COUNT = 20;

        public static readonly string[] Names = {
            "Iin_CH0","Iin_CH1","Iin_CH2","Iin_CH3","Iin_CH4","Iin_CH5",
            "4线PT100","电源电压",
            "温度","湿度","照度高","照度低","大气压力","co2","翻斗雨量",
            "风速","风速2分钟平均","风速10分钟平均","温度2分钟平均","温度10分钟平均" };

        public static readonly string[] Desc = {
            "倍数 ×0.1 得 ℃","倍数 ×0.01 得 V","倍数 ×0.1 得 ℃","倍数 ×0.1 得 RH%",
            "照度=LUX 高位（×65536）","照度=LUX 低位","倍数 ×0.1 得 hPa","倍数 ×0.1 得 ppm",
            "倍数 ×0.1 得 mm","倍数 ×0.1 得 m/s","倍数 ×0.1 得 m/s","倍数 ×0.1 得 m/s",
            "倍数 ×0.1 得 ℃","倍数 ×0.1 得 ℃" };

        /// <summary>
        /// Indexed by channel. Value uses the four range arrays only for channels 0–5 and uses
        /// Factor for the rest.
        /// </summary>
        public static double[] RawZero, RawFull, EngZero, EngFull, Factor;
        public static string[] Units;

        /// <summary>
        /// Allocates every array before Reset writes into them, so defaults are in place even when
        /// Load is never called or finds no file.
        /// </summary>
        static RangeConfig()
        {
            RawZero = new double[COUNT];
            RawFull = new double[COUNT];
            EngZero = new double[COUNT];
            EngFull = new double[COUNT];
            Factor = new double[COUNT];
            Units = new string[COUNT];
            Reset();
        }

        /// <summary>CH0~CH5 用双点标定</summary>
        public static bool IsAI(int idx) { return idx >= 0 && idx <= 5; }

        /// <summary>
        /// Sets the factors for channels 6–19; channels 0–5 and unknown indexes fall through to 1,
        /// though Value uses the range arrays for 0–5.
        /// </summary>
        private static double DefaultFactor(int i)
        {
            switch (i)
            {
                case 6:  return 0.1;   // PT100
                case 7:  return 0.01;  // 电源电压
                case 8:  return 0.1;
                case 9:  return 0.1;
                case 10: return 1;     // 照度高
                case 11: return 1;     // 照度低
                case 12: return 0.1;
                case 13: return 0.1;
                case 14: return 0.1;
                case 15: return 0.1;
                case 16: return 0.1;
                case 17: return 0.1;
                case 18: return 0.1;
                case 19: return 0.1;
                default: return 1;
            }
        }

        private static string DefaultUnit(int i)
        {
            switch (i)
            {
                case 6: case 8: case 18: case 19: return "℃";
                case 7: return "V";
                case 9: return "%RH";
                case 10: case 11: return "LUX";
                case 12: return "hPa";
                case 13: return "ppm";
                case 14: return "mm";
                case 15: case 16: case 17: return "m/s";
                default: return "";
            }
        }

        /// <summary>
        /// The default range maps raw 0–20000 to engineering 0–20000, an identity map for the
        /// two-point channels.
        /// </summary>
        public static void Reset()
        {
            for (int i = 0; i < COUNT; i++)
            {
                RawZero[i] = 0; RawFull[i] = 20000;
                EngZero[i] = 0; EngFull[i] = 20000;
                Factor[i] = DefaultFactor(i);
                Units[i] = DefaultUnit(i);
            }
        }

        public static string IniPath
        {
            get
            {
                // Resolved on every access from the running executable's folder, not from the
                // current directory.
                string dir = Path.GetDirectoryName(Application.ExecutablePath);
                return Path.Combine(dir, "RangeConfig.ini");
            }
        }

        public static void Load()
        {
            try
            {
                string path = IniPath;
                // A missing file leaves the current values untouched.
                if (!File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                // Any exception is swallowed, so channels handled before it keep their new values
                // and later channels keep their old ones.
                for (int i = 0; i < COUNT; i++)
                {
                    // Each channel rescans every line, and when a key occurs more than once the
                    // last occurrence wins.
                    string rz=null,rf=null,ez=null,ef=null,f=null,u=null;
                    foreach (string raw in lines)
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        int eq = line.IndexOf('=');
                        // eq <= 0 skips lines with no '=' and lines whose key is empty.
                        if (eq <= 0) continue;
                        string key = line.Substring(0, eq).Trim();
                        string val = line.Substring(eq + 1).Trim();
                        if (key == "rz"+i) rz = val;
                        else if (key == "rf"+i) rf = val;
                        else if (key == "ez"+i) ez = val;
                        else if (key == "ef"+i) ef = val;
                        else if (key == "f"+i)  f = val;
                        else if (key == "u"+i)  u = val;
                    }
                    // A missing or unparsable value keeps the value already in the array, so a
                    // partial file changes only the keys it contains.
                    RawZero[i] = ParseOr(rz, RawZero[i]);
                    RawFull[i] = ParseOr(rf, RawFull[i]);
                    EngZero[i] = ParseOr(ez, EngZero[i]);
                    EngFull[i] = ParseOr(ef, EngFull[i]);
                    // A zero or unparsable factor is ignored and the previous factor stays.
                    if (f != null) { double d; if (double.TryParse(f, out d) && d != 0) Factor[i] = d; }
                    // The unit text is taken verbatim, including an empty string.
                    if (u != null) Units[i] = u;
                }
            }
            catch { /* 读取失败按默认值 */ }
        }

        /// <summary>
        /// Returns def for null or unparsable text; double.TryParse uses the current culture, as do
        /// the ToString calls in Save.
        /// </summary>
        private static double ParseOr(string s, double def)
        {
            if (s == null) return def;
            double d; return double.TryParse(s, out d) ? d : def;
        }

        public static bool Save(out string err)
        {
            err = null;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# torleria —— 量程设定");
                sb.AppendLine("# CH0~CH5：rz=原始零点 rf=原始满度 ez=工程零点 ef=工程满度");
                sb.AppendLine("# 其余通道：f=倍数；u=单位");
                for (int i = 0; i < COUNT; i++)
                {
                    // Range values keep four decimals and factors keep eight; finer digits are
                    // rounded away on save.
                    sb.AppendLine("rz" + i + "=" + RawZero[i].ToString("0.####"));
                    sb.AppendLine("rf" + i + "=" + RawFull[i].ToString("0.####"));
                    sb.AppendLine("ez" + i + "=" + EngZero[i].ToString("0.####"));
                    sb.AppendLine("ef" + i + "=" + EngFull[i].ToString("0.####"));
                    sb.AppendLine("f" + i + "=" + Factor[i].ToString("0.########"));
                    sb.AppendLine("u" + i + "=" + Units[i]);
                }
                // Replaces the whole file, so hand-added comments or unknown keys do not survive a
                // save.
                File.WriteAllText(IniPath, sb.ToString(), Encoding.UTF8);
                return true;
            }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        /// <summary>按量程/倍数把原始寄存器值换算成工程值（返回 double）</summary>
        public static double Value(int idx, int raw)
        {
            // An index outside 0 to COUNT−1 returns raw unchanged, without the signed conversion
            // below.
            if (idx < 0 || idx >= COUNT) return raw;
            // The cast reads the low 16 bits as signed: raw 65535 becomes −1 and raw 40000 becomes
            // −25536. The illuminance low word (channel 11) is unsigned and is kept as it is.
            int s = idx == 11 ? raw : (short)raw;
            // On the non-AI path, factor 0.1 and s = 253 give 25.3.
            if (IsAI(idx))
            {
                double den = RawFull[idx] - RawZero[idx];
                // A zero-width raw range would divide by zero, so the signed raw value is returned
                // unconverted.
                if (Math.Abs(den) < 1e-9) return s;
                // Example with raw 4000–20000 mapped to 0–100: s = 12000 gives 0 + (12000 − 4000)
                // × 100 / 16000 = 50.
                return EngZero[idx] + (s - RawZero[idx]) * (EngFull[idx] - EngZero[idx]) / den;
            }
            else
                return s * Factor[idx];
        }

        /// <summary>换算后格式化显示（去掉浮点尾巴）</summary>
        public static string Format(int idx, int raw)
        {
            return Fmt(Value(idx, raw));
        }

        public static string Fmt(double v)
        {
            // Magnitudes of 100000 or more are shown rounded to whole numbers.
            if (Math.Abs(v) >= 100000) return v.ToString("0");
            // A value within 1e-9 of a whole number prints as an integer, so 50.0000000001 prints
            // as 50.
            if (Math.Abs(v - Math.Round(v)) < 1e-9) return ((long)Math.Round(v)).ToString();
            // Anything else keeps at most three decimals, so 25.3456 prints as 25.346.
            return v.ToString("0.###");
        }

        public static string Unit(int idx)
        {
            // An out-of-range index gives an empty unit, matching Value's raw fallback.
            return (idx < 0 || idx >= COUNT) ? "" : Units[idx];
        }
    }
}
