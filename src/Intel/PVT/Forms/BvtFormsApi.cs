using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Intel.PVT.Common;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Intel.PVT.Forms
{
    /// <summary>
    /// The forms database, kept as one XML file in the program data folder. It starts from the
    /// forms spec until it is first committed. The attachments of a form lie in
    /// Attachments/&lt;form name&gt; under the program data folder.
    /// </summary>
    public class BvtFormsApi
    {
        private const string THIS_MODULE = "BvtFormsApi.cs";
        private const string ATTACHMENTS_FOLDER = "Attachments";

        private string _programDataDir;
        private string _dbFile;
        private BvtFormsDb _db = new BvtFormsDb();

        /// <summary>
        /// Set by the caller for a database that is only read, as the source of an export.
        /// </summary>
        public bool IsReadonly { get; set; }

        /// <summary>
        /// Loads dbFile, or formsSpecFile where there is no database yet.
        /// </summary>
        public void Initialize(string programDataDir, string formsSpecFile, string dbFile)
        {
            _programDataDir = programDataDir;
            _dbFile = dbFile;
            _db = new BvtFormsDb();
            _db.DeserializeFromPath(File.Exists(dbFile) ? dbFile : formsSpecFile);
            Logger.Write(string.Format("Forms DB {0} version {1} loaded", dbFile, _db.Version), THIS_MODULE, 3);
        }

        public void CommitDb()
        {
            _db.Serialize(_dbFile);
        }

        public string GetDbVersion()
        {
            return _db.Version;
        }

        public DateTime GetDbLastWriteTime()
        {
            return File.GetLastWriteTime(_dbFile);
        }

        /// <summary>
        /// result is 1, 0 or -1 as this database's version is later than, equal to or earlier than
        /// otherVersion. False when either version can't be read.
        /// </summary>
        public bool CompareDbVersion(string otherVersion, out int result)
        {
            Version thisDbVersion;
            Version other;
            result = 0;
            if (!Version.TryParse(GetDbVersion(), out thisDbVersion) || !Version.TryParse(otherVersion, out other))
            {
                return false;
            }
            result = Math.Sign(thisDbVersion.CompareTo(other));
            return true;
        }

        /// <summary>
        /// A copy of the named form, or null where there is none. Without preserveAttachments its
        /// attachment fields are left empty.
        /// </summary>
        public BvtForm MakeExportableFormCopy(string formName, bool preserveAttachments)
        {
            BvtForm form = GetForm(formName);
            if (form == null)
            {
                return null;
            }
            var copy = new BvtForm();
            copy.DeserializeFromString(Serializeable.Serialize(form));
            foreach (FileAttachmentFormField field in copy.GetAttachmentFields())
            {
                if (preserveAttachments)
                {
                    field.DestDirAbsolute = GetAttachmentsDir(formName);
                }
                else
                {
                    field.Value = null;
                }
            }
            return copy;
        }

        /// <summary>
        /// Replaces the form of that name with the given one.
        /// </summary>
        public void MergeForm(BvtForm form)
        {
            int index = _db.Forms.FindIndex(f => f.Name == form.Name);
            if (index >= 0)
            {
                _db.Forms[index] = form;
            }
            else
            {
                _db.Forms.Add(form);
            }
        }

        /// <summary>
        /// True when every required field of the named form is set.
        /// </summary>
        public bool IsComplete(string formName)
        {
            BvtForm form = GetForm(formName);
            return form != null && form.Fields.All(f => !f.IsRequired || f.HasValueBeenSet);
        }

        /// <summary>
        /// Deletes the attachments of every form not named in formNames.
        /// </summary>
        public void FormsToKeep(List<string> formNames)
        {
            foreach (BvtForm form in _db.Forms.Where(f => !formNames.Contains(f.Name)))
            {
                var attachmentsDir = new DirectoryInfo(GetAttachmentsDir(form.Name));
                if (attachmentsDir.Exists)
                {
                    attachmentsDir.Delete(true);
                }
            }
        }

        private BvtForm GetForm(string formName)
        {
            return _db.Forms.FirstOrDefault(f => f.Name == formName);
        }

        private string GetAttachmentsDir(string formName)
        {
            return Path.Combine(_programDataDir, ATTACHMENTS_FOLDER, formName);
        }
    }
}
