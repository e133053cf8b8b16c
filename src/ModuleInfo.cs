/*
 * Describes one stored module: its IDs, properties, type numbers, path and MD5 hash. When no path
 * is given, FilePath is built from the relation ID folder and module ID file name, and
 * RealFilePath adds ".gz" for compressed modules. Because the IDs and properties can be set, a
 * computed path follows their current values on each read.
 */
using System;
using System.IO;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library
{
    public class ModuleInfo
    {
        #region Variables
        private Guid moduleId;
        private Guid relationId;
        private ModuleProperties properties;
        /// <summary>
        /// Stays 0 unless the six-argument constructor is used, as does categoryType.
        /// </summary>
        private readonly int moduleType;
        private readonly int categoryType;
        private readonly string filePath;
        /// <summary>
        /// Null unless set by the five-argument constructor or the Md5Hash setter.
        /// </summary>
        private string md5hash;
        #endregion

        #region Constructors
        public ModuleInfo()
            : this(Guid.Empty, Guid.Empty, ModuleProperties.None, null, null)
        {
        }

        public ModuleInfo(Guid moduleId, Guid relationId, ModuleProperties properties)
            : this(moduleId, relationId, properties, null, null)
        {
        }

        public ModuleInfo(Guid moduleId, Guid relationId, ModuleProperties properties, string filePath, string md5hash)
        {
            this.moduleId = moduleId;
            this.relationId = relationId;
            this.properties = properties;
            this.filePath = filePath;
            this.md5hash = md5hash;
        }

        public ModuleInfo(Guid moduleId, Guid relationId, ModuleProperties properties, int moduleType, int categoryType, string filePath)
            : this(moduleId, relationId, properties, filePath, null)
        {
            this.moduleType = moduleType;
            this.categoryType = categoryType;
        }
        #endregion

        #region Public properties
        public Guid ModuleId
        {
            get { return moduleId; }
            set { moduleId = value; }
        }

        public Guid RelationId
        {
            get { return relationId; }
            set { relationId = value; }
        }

        public ModuleProperties Properties
        {
            get { return properties; }
            set { properties = value; }
        }

        public int ModuleType
        {
            get { return moduleType; }
        }

        public int CategoryType
        {
            get { return categoryType; }
        }

        public string FilePath
        {
            get
            {
                // A path given to a constructor always wins over the computed one.
                if (filePath != null)
                {
                    return filePath;
                }
                else
                {
                    return CreateFilePath(this);
                }
            }
        }

        public string Md5Hash
        {
            get { return md5hash; }
            set { md5hash = value; }
        }

        public string RealFilePath
        {
            get
            {
                if ((properties & ModuleProperties.Compressed) != 0)
                {
                    // Example: with Compressed set, "x.xml" becomes "x.xml.gz".
                    return FilePath + ".gz";
                }
                else
                {
                    return FilePath;
                }
            }
        }
        #endregion

        #region Static method
        private static string CreateFilePath(ModuleInfo info)
        {
            return CreateFilePath(info.ModuleId, info.RelationId, info.Properties);
        }

        private static string CreateFilePath(Guid moduleId, Guid relationId, ModuleProperties properties)
        {
            // Format "B" writes each GUID in braces, so a relation {R} and module {M} give
            // "{R}/{M}.xml", or ".bin" when Binary is set, using the platform separator.
            return string.Format("{0:B}{3}{1:B}.{2}", relationId, moduleId,
                ((properties & ModuleProperties.Binary) != 0) ? "bin" : "xml", Path.DirectorySeparatorChar);
        }
        #endregion
    }
}
