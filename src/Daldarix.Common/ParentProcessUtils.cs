using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Daldarix.Common.PlugIns.Utils
{
    public static class ParentProcessUtils
    {
        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr process, int infoClass, IntPtr[] info, int size, out int length);

        // The process that started this one: the 4th field of /proc/<pid>/stat, else Windows' own call.
        public static Process GetParentProcess()
        {
            Process self = Process.GetCurrentProcess();
            string stat = "/proc/" + self.Id + "/stat";
            if (File.Exists(stat))
            {
                string text = File.ReadAllText(stat);
                // The process name sits in parentheses and may itself hold spaces or ')', so
                // parsing starts after the last ')'. Example: "123 (my app) S 45 ..." gives "S 45
                // ...", and [1] is "45".
                return Process.GetProcessById(int.Parse(text.Substring(text.LastIndexOf(')') + 2).Split(' ')[1]));
            }

            // PROCESS_BASIC_INFORMATION: six pointer-sized fields, the last is the parent's id
            IntPtr[] info = new IntPtr[6];
            NtQueryInformationProcess(self.Handle, 0, info, IntPtr.Size * info.Length, out _);
            // Index 5 is the parent's id, as the comment on the array says.
            return Process.GetProcessById(info[5].ToInt32());
        }
    }
}
