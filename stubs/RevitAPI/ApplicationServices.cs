// Stand-in for the host program's API (the application objects and the host's own exception
// types), written so that the add-in can run without the host.
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        private readonly Autodesk.Revit.Creation.Application create = new Autodesk.Revit.Creation.Application();

        public Application()
        {
        }

        public Autodesk.Revit.Creation.Application Create { get { return create; } }

        /// <summary>
        /// A new project with what the template gives; the template file itself is not read.
        /// </summary>
        public Document NewProjectDocument(string templateFileName)
        {
            return new Document(this);
        }
    }

    public class ControlledApplication
    {
        private readonly Dictionary<string, string> libraryPaths = new Dictionary<string, string>();

        /// <summary>
        /// The family library is the current directory.
        /// </summary>
        public ControlledApplication()
            : this(Directory.GetCurrentDirectory())
        {
        }

        public ControlledApplication(string libraryFolder)
        {
            libraryPaths.Add("Imperial Library", libraryFolder);
        }

        public IDictionary<string, string> GetLibraryPaths()
        {
            return new Dictionary<string, string>(libraryPaths);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        internal Application()
        {
        }

        public Line NewLineUnbound(XYZ origin, XYZ direction)
        {
            return Line.get_Unbound(origin, direction);
        }

        public Options NewGeometryOptions()
        {
            return new Options();
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentNullException : System.ArgumentNullException
    {
    }
}
