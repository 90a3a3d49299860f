// Plays the COM host for one DesktopClient: calls the interface method named on the command line with the
// arguments that follow, and prints the return code and the out values. An IntPtr argument is the handle of
// the local file named by the first argument, opened here; a uint argument is this thread's id, for progress.
namespace CALBELIX.Examples
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Reflection;
	using System.Threading;

	public static class Host
	{
		public static int Call(object client, Type face, string[] args)
		{
			MethodInfo method = face.GetMethod(args[0]);
			ParameterInfo[] parameters = method.GetParameters();
			object[] values = new object[parameters.Length];
			FileStream file = null;
			for (int i = 0, given = 1; i < parameters.Length; ++i)
			{
				Type type = parameters[i].ParameterType;
				if (type.IsByRef) continue;
				if (type == typeof(IntPtr))
				{
					file = new FileStream((string)values[0], FileMode.Open, FileAccess.Read);
					values[i] = file.SafeFileHandle.DangerousGetHandle();
				}
				else if (type == typeof(uint)) values[i] = (uint)Thread.CurrentThread.ManagedThreadId;
				else values[i] = Convert.ChangeType(args[given++], type, CultureInfo.InvariantCulture);
			}

			int result = (int)method.Invoke(client, values);
			if (file != null) file.Dispose();

			Console.WriteLine("{0}: 0x{1:X8}", method.Name, result);
			for (int i = 0; i < parameters.Length; ++i)
			{
				if (!parameters[i].ParameterType.IsByRef) continue;
				string[] list = values[i] as string[];
				Console.WriteLine("{0} = {1}", parameters[i].Name, list != null ? string.Join(", ", list) : values[i]);
			}
			return result;
		}
	}
}
