/*
 * Gives Grasshopper descriptive metadata for this plugin assembly by overriding GH_AssemblyInfo
 * properties, which the host reads to identify and list the library.
 */
using System;
using Grasshopper.Kernel;
using System.Drawing;

namespace cyrolor
{
    public class cyrolorInfo : GH_AssemblyInfo
    {
        public override string Name
        {
            get
            {
                return "cyrolor";
            }
        }
        public override System.Drawing.Bitmap Icon
        {
            get
            {
                //Return a 24x24 pixel bitmap to represent this GHA library.
                return null;
            }
        }
        public override string Description
        {
            get
            {
                //Return a short string describing the purpose of this GHA library.
                return "";
            }
        }
        public override Guid Id
        {
            get
            {
                // A new Guid is parsed from this fixed string on each call, so every call returns
                // the same identity, and editing the string changes which library the host thinks
                // this is.
                return new Guid("270a64d2-c6f4-4d77-b542-2fc7f968ec15");
            }
        }

        public override string AuthorName
        {
            get
            {
                return "";
            }
        }
        public override string AuthorContact
        {
            get
            {
                return "";
            }
        }
        public override string AssemblyVersion
        {
            get
            {
                // The version is read at run time from the compiled assembly's own metadata rather
                // than kept as a literal here.
                return GetType().Assembly.GetName().Version.ToString();
            }
        }
    }
}
