/*
 * Creates a dialog instance for a requested type, preferring a same-named class from the resources
 * assembly file and otherwise the type itself, then positions any Form using the shared
 * VdrawDialogs settings.
 */
using System;
using VectorDraw.Serialize;
using System.Windows.Forms;
using vdRay;
using VectorDraw.Professional.Dialogs;
using System.Drawing;
using System.Reflection;

namespace vdRayResources
{
	static class ResourceManager
	{
		internal static object getDialogRes(Type dialogType)
		{
			object o = null;
			if (null != dialogType)
			{
				string fileName = VectorDraw.Serialize.Activator.FindFile(vdRayGlobals.ResourcesDllName);
				Assembly assembly = null;
				if (null != fileName)
				{
					try
					{
						// Load failures are swallowed, so the requested type is used instead.
						assembly = Assembly.Load(AssemblyName.GetAssemblyName(fileName));
					}
					catch { }
				}
				if (null != assembly)
				{
					// Only the simple name carries over, so Foo.MyDlg is sought as
					// vdRayResources.MyDlg.
					Type oType = assembly.GetType("vdRayResources." + dialogType.Name, false);
					if (null != oType)
					{
						ConstructorInfo ci = oType.GetConstructor(VectorDraw.Serialize.Activator.EmptyTypes);
						if (null != ci)
						{
							o = ci.Invoke(null);
						}
					}
				}

				if (null == o)
				{
					// This fallback needs a parameterless constructor on dialogType itself.
					ConstructorInfo cic = dialogType.GetConstructor(VectorDraw.Serialize.Activator.EmptyTypes);
					if (null != cic)
					{
						o = cic.Invoke(null);
					}
				}
			}

			if (null == o)
			{
				throw new Exception("Can not create dialog of type \n" + dialogType.FullName);
			}

			Form f = o as Form;
			if (null != f)
			{
				f.StartPosition = VdrawDialogs.staticStartPosition;
				f.Location = new System.Drawing.Point(VdrawDialogs.staticLocation.X, VdrawDialogs.staticLocation.Y);
			}
			return o;
		}

		internal static DialogResult ShowDialog(Form dlg, IWin32Window owner)
		{
			// Shows the dialog modally, so this call blocks until it closes and then returns its
			// result.
			return dlg.ShowDialog(owner);
		}
	}
}
