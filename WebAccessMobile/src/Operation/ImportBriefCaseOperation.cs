/*
 * Runs a briefcase import as an asynchronous operation that can pause and resume across requests.
 * Its state lives in two web-storage dictionaries keyed by the operation token. The first holds
 * the status, whose ExtraInfo JSON carries the volume, conflict flag, metadata, password flags,
 * parent folder and stage. The second holds a BriefCaseObject with the live importer and its
 * pending request. A caller uploads the file (AddBriefCase or AddEdoc) and sets properties, then
 * Run either starts ImportEdoc, which pumps the importer until it finishes or pauses for a
 * password or template choices, or resumes through SetMetaData once metadata setup is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Threading;
using System.Web.Configuration;
using Obnevio.WebAccessMobileConfig.Configurations;
using WebAccessMobileCommon.Metadata;
using WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon;
using Newtonsoft.Json;
using Obnevio.RepositoryAccess;
using System.Web.SessionState;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccess.WebStorage;
namespace Obnevio.WebAccessMobile.Operation
{
    /// <summary>
    /// Payload serialized to JSON into the status ExtraInfo by StatusForStorage and read back by
    /// the token constructor of ImportBriefCaseOperation.
    /// </summary>
    [Serializable]
    public class ImportBriefCaseOperationStatusForStorageExtraInfo: ImportStatusExtraInfo
    {
        /// <summary>
        /// True makes ImportEdoc create the importer with FolderConflictStrategy.Merge; false gives
        /// CreateNew.
        /// </summary>
        public bool Mergeconfliction { get; set; }
        /// <summary>
        /// Set once the importer has asked for a password; stays true while the import waits for
        /// one.
        /// </summary>
        public bool RequirePassword { get; set; }
        /// <summary>
        /// Set when a password was asked for again after one was already required, whether a wrong
        /// password was given or none at all.
        /// </summary>
        public bool PasswordFailure { get; set; }

        /// <summary>
        /// StatusForStorage writes the same list here and into _metadata; the token constructor
        /// copies this one over _metadata before using it.
        /// </summary>
        public BriefcaseTemplateConfigureInfoList Metadata { get; set; }

        public BriefcaseTemplateConfigureInfoList _metadata { get; set; }
        /// <summary>
        /// The user's template choices; when not null, Run resumes through SetMetaData instead of
        /// ImportEdoc.
        /// </summary>
        public BriefcaseTemplateConfigureInfoList _metadatasetup { get; set; }
        public ImportBriefCaseStage _stage { get; set; }
    }
    /// <summary>
    /// Multi-step briefcase import whose progress, stage and importer survive between requests
    /// through web storage, keyed by Token.
    /// </summary>
    [Serializable]
    public class ImportBriefCaseOperation : WAMAsynchronousOperation
    {
        /// <summary>
        /// Id of the destination folder, opened through repo.OpenEntries in ImportEdoc and Run.
        /// </summary>
        int m_parentFolderId;
        string m_volume;
        /// <summary>
        /// Only SetBriefCaseProperty sets this; it is not written to ExtraInfo, so an instance
        /// rebuilt from a token starts with it null.
        /// </summary>
        string m_Password = null;
        bool m_requirepassword = false;
        bool m_passwordfailure = false;
        /// <summary>
        /// Session object taken from the current HttpContext in both constructors; Run uses its
        /// ConnectionManager to open the repository.
        /// </summary>
        WebAccessMobileSession cm;
        /// <summary>
        /// Assigned in Run before ImportEdoc or SetMetaData, both of which depend on it.
        /// </summary>
        WAMRepository repo;
        bool m_conflict;
        /// <summary>
        /// Upload token for the briefcase file; when set and no metadata setup exists, Run calls
        /// ImportEdoc, which opens the file it names.
        /// </summary>
        Token filetoken;

        /// <summary>
        /// The importer's pending request; every importer call returns the next one, and both loops
        /// switch on its RequestType.
        /// </summary>
        BriefcaseRequest _req;
        BriefcaseImporter briefcaseImporter;

        /// <summary>
        /// Template match list built from the importer's MatchTemplates request, sent to the client
        /// so the user can choose an action for each template.
        /// </summary>
        BriefcaseTemplateConfigureInfoList _metadata;
        BriefcaseTemplateConfigureInfoList _metadatasetup;

        /// <summary>
        /// Stage of the import; ImportEdoc and SetMetaData move it to WaitingforPassword,
        /// WaitingforMetadata or Finished.
        /// </summary>
        ImportBriefCaseStage _stage;

        /// <summary>
        /// Stored status; the token constructor reads it from the WebStartedOperation dictionary,
        /// and UpdateStatus replaces it with the rebuilt StatusForStorage.
        /// </summary>
        WAMAsyncOpStatusForStorage _status;

        /// <summary>
        /// Fresh operation; any exception, such as from an absent HttpContext, is swallowed,
        /// leaving cm and possibly _status null.
        /// </summary>
        public ImportBriefCaseOperation() : base(false)
        {
            try
            {
                cm = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);

                if (_status == null)
                    _status = new WAMAsyncOpStatusForStorage(Token);
            }
            catch(Exception)
            {
             
            }
        }
        /// <summary>
        /// Rebuilds an operation from storage: sets Token, registers it as started, then restores
        /// fields from the stored status JSON and the stored importer. If the token has no status,
        /// _status stays null and deserializing throws; the catch logs it and leaves the rest at
        /// defaults.
        /// </summary>
        public ImportBriefCaseOperation(string token) : base(false)
        {
            try
            {
                cm = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);

                Token = token;
                
                AddInprocStartedOperation(this);

                IDictionary<string, WAMAsyncOpStatusForStorage> dictionary = WebStorageUtil.GetWebStorage(this.SessionID).GetDictionary<WAMAsyncOpStatusForStorage>("WebStartedOperation", true);
                dictionary.TryGetValue(token, out _status);
                ImportBriefCaseOperationStatusForStorageExtraInfo info = JsonConvert.DeserializeObject<ImportBriefCaseOperationStatusForStorageExtraInfo>(_status.ExtraInfo);

                m_volume = info.Volume;
                m_conflict = info.Mergeconfliction;
                // Makes Metadata the value that reaches _metadata a few lines below.
                info._metadata = info.Metadata;
                m_requirepassword = info.RequirePassword;
                m_passwordfailure = info.PasswordFailure;
                m_parentFolderId = info.ParentFolderId;
                filetoken = _status.filetoken;

                // The tv[token] lookups throw when no importer was stored for this token; fields
                // after that point then keep their defaults.
                IDictionary<string, BriefCaseObject> tv = WebStorageUtil.GetWebStorage(this.SessionID).GetDictionary<BriefCaseObject>("BriefCaseOperation", true);
                _req = tv[token]._req;
                briefcaseImporter = tv[token].briefcaseImporter;

                _metadatasetup = info._metadatasetup;
                _metadata = info._metadata;
                _stage = info._stage;                   

                cm = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            }
            catch(Exception e)
            {
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical);
            }
        }

        /// <summary>
        /// Stores the live importer and its pending request under Token so a later instance made by
        /// the token constructor can continue the loop; an existing entry is overwritten.
        /// </summary>
        protected virtual void AddBriefCaseImporter()
        {
            IDictionary<string, BriefCaseObject> tv = WebStorageUtil.GetWebStorage(this.SessionID).GetDictionary<BriefCaseObject>("BriefCaseOperation", true);
            tv[this.Token] = new BriefCaseObject(){
             _req = _req,
             briefcaseImporter = briefcaseImporter
            };
        }

        /// <summary>
        /// Drops the stored importer once SetMetaData has ended the import or failed.
        /// </summary>
        protected virtual void RemoveBriefCaseImporter()
        {
            IDictionary<string, BriefCaseObject> tv = WebStorageUtil.GetWebStorage(this.SessionID).GetDictionary<BriefCaseObject>("BriefCaseOperation", true);
            tv.Remove(this.Token);
        }

        /// <summary>
        /// Saves the raw bytes through WAMUploadManager under the current session id and records
        /// the returned token as the file to import.
        /// </summary>
        public void AddBriefCase(byte[] edocData)
        {
            var token = WAMUploadManager.Put(edocData, "", HttpContext.Current.Session.SessionID, "");

            this.AddEdoc(token);
        }

        /// <summary>
        /// Records the file and moves the stage to FileUploaded, then persists so the next Run sees
        /// filetoken and takes the ImportEdoc path.
        /// </summary>
        public void AddEdoc(Token token)
        {
            this.filetoken = token;
            this._stage = ImportBriefCaseStage.FileUploaded;            
            this.UpdateStatus();
        }

        /// <summary>
        /// Copies the destination and options from setup and persists them; the password is kept
        /// only on this instance.
        /// </summary>
        public void SetBriefCaseProperty(CreateBriefCaseParameters setup)
        {
            this.m_volume = setup.Volume;
            this.m_Password = setup.Password;
            this.m_conflict = setup.Mergeconfliction;
            this.m_parentFolderId = setup.ParentId;
            this.UpdateStatus();
        }

        /// <summary>
        /// Stores the user's template choices and clears the built list; with _metadatasetup set,
        /// the next Run resumes through SetMetaData.
        /// </summary>
        public void SetMetaDataProperty(BriefcaseTemplateConfigureInfoList metadata)
        {
            this._metadatasetup = metadata;
            this._metadata = null;
            this.UpdateStatus();
        }

        /// <summary>
        /// Each read rebuilds ExtraInfo from the current fields, so the getter also updates _status
        /// and creates it if missing. ReferenceLoopHandling.Ignore skips self-references in the
        /// metadata objects during serialization.
        /// </summary>
        public override WAMAsyncOpStatusForStorage StatusForStorage
        {
            get
            {
                if (_status == null)
                    _status = new WAMAsyncOpStatusForStorage(Token);
                ImportBriefCaseOperationStatusForStorageExtraInfo extraInfo = new ImportBriefCaseOperationStatusForStorageExtraInfo();
                extraInfo.Volume = this.m_volume;
                extraInfo.Mergeconfliction = this.m_conflict;
                extraInfo.Metadata = this._metadata;
                extraInfo.RequirePassword = this.m_requirepassword;
                extraInfo.PasswordFailure = this.m_passwordfailure;
                extraInfo.ParentFolderId = this.m_parentFolderId;
                _status.filetoken = this.filetoken;
                extraInfo._metadatasetup = this._metadatasetup;
                extraInfo._metadata = this._metadata;
                extraInfo._stage = this._stage;
               
                _status.ExtraInfo = JsonConvert.SerializeObject(extraInfo, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
                _status.OperationType = "Import";
                return _status;
            }
        }

        /// <summary>
        /// Overrides finish in WAMAsynchronousOperation. Removes the local copy of a file
        /// </summary>
        protected override void Finish()
        {
            DeleteEdocLocalCopy();
            base.Finish();
        }

        /// <summary>
        /// Overrides cancel in WAMAsyncOperation. Cancels the entry create oppertation
        /// </summary>
        public override void Cancel()
        {
            // Stops and closes the importer first so nothing is still reading the upload when
            // DeleteEdocLocalCopy removes it.
            if (briefcaseImporter != null)
            {
                briefcaseImporter.CancelImport();
                briefcaseImporter.Close();
            }
            DeleteEdocLocalCopy();
            base.Cancel();
        }

        /// <summary>
        /// Reads the stored status, which the loops set only at fixed checkpoints rather than by
        /// bytes transferred.
        /// </summary>
        public override int GetProgress()
        {
            return _status.Progress;
        }


        /// <summary>
        /// Delete the local copy of a edoc
        /// </summary>
        private void DeleteEdocLocalCopy()
        {         
            WAMUploadManager.RemoveFile(filetoken);
        }

        /// <summary>
        /// Puts a local edoc into the document server.
        /// </summary>        
        private void ImportEdoc(CancellationToken cToken)
        {
            SessionStateSection section = (SessionStateSection)WebConfigurationManager.GetSection("system.web/sessionState");

            FileStream edocDataStream = null;

            try
            {
                if (cToken.IsCancellationRequested)
                {
                    return;
                }

                FolderInfo destinationFolder = repo.OpenEntries.GetEntry(m_parentFolderId, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as FolderInfo;
                VolumeInfo destinationVolume = repo.VolumeCache.GetVolumeInfo(m_volume, repo.Session);
             

                _status.Progress = 1;

                // A restored importer keeps its pending _req and the loop continues from there;
                // otherwise a new one is built and Import returns its first request.
                if(briefcaseImporter==null)
                {
                    briefcaseImporter = new BriefcaseImporter(destinationFolder, destinationVolume, repo.Session);
                    briefcaseImporter.OnFolderConflict = m_conflict ? Obnevio.RepositoryAccess.FolderConflictStrategy.Merge :
                                                                            Obnevio.RepositoryAccess.FolderConflictStrategy.CreateNew;
                    _req = briefcaseImporter.Import();
                }

                bool done = false;
                string filePath = WAMUploadManager.GetFilePath(filetoken);
                TempFileManager.AddPath(filePath);
                // FileMode.Open throws when the upload is gone; the outer catch then logs, cancels
                // the importer and rethrows.
                edocDataStream = File.Open(filePath, FileMode.Open);
                try
                {
                    while (!done)
                    {
                        switch (_req.RequestType)
                        {
                            // Password handling. With no password, the first request sets
                            // requirepassword and pauses at 20; a second request while still
                            // required also sets passwordfailure. With a password that
                            // FinishedPassword rejects (still PasswordRequested), both flags are
                            // set and the loop pauses.
                            case BriefcaseRequestType.PasswordRequested:
                                if (!string.IsNullOrEmpty(m_Password))
                                {
                                    briefcaseImporter.Password = m_Password;
                                    _req = briefcaseImporter.FinishedPassword();
                                    if (_req.RequestType != BriefcaseRequestType.PasswordRequested)
                                    {             
                                        m_requirepassword = false;
                                        m_passwordfailure = false;                                  

                                        // Password accepted: flags clear and the loop continues
                                        // with the next request.
                                        _status.Progress = 30;
                                    }
                                    else
                                    {
                                        
                                        _stage = ImportBriefCaseStage.WaitingforPassword;                                        
                                        m_requirepassword = true;
                                        m_passwordfailure = true;

                                        _status.Progress = 20;
                                        done = true;
                                    }
                                }
                                else
                                {                                    
                                    if (m_requirepassword)
                                    {
                                        m_passwordfailure = true;
                                    }
                                    m_requirepassword = true;
                                    done = true;
                                    _stage = ImportBriefCaseStage.WaitingforPassword;
                                    _status.Progress = 20;
                                }
                                break;
                            // Serves reads from the upload. A short read near the end of the file,
                            // e.g. 4096 asked with 1000 left, copies the 1000 bytes into an
                            // exact-size array so WriteData gets no trailing zeros; at end of file
                            // an empty array is written.
                            case BriefcaseRequestType.DataRequested:
                                int dataNeeded = _req.DataRequested;
                                byte[] buffer = new byte[dataNeeded];
                                int byteReads = edocDataStream.Read(buffer, 0, dataNeeded);
                                if (dataNeeded == byteReads)
                                {
                                    _req = briefcaseImporter.WriteData(buffer, byteReads);
                                }
                                else
                                {
                                    byte[] buffer2 = new byte[byteReads];
                                    Array.Copy(buffer, buffer2, byteReads);
                                    _req = briefcaseImporter.WriteData(buffer2, byteReads);
                                }
                                break;
                            // The importer drives random access, so its seek is applied to the
                            // file stream before FinishedSeek.
                            case BriefcaseRequestType.SeekRequested:
                                SeekOrigin origin = _req.SeekOrigin;
                                long offset = _req.SeekOffset;
                                edocDataStream.Seek(offset, origin);
                                _req = briefcaseImporter.FinishedSeek();
                                _status.Progress = 10;
                                break;
                            // Reports the stream's current offset so the importer can track where
                            // it is.
                            case BriefcaseRequestType.PositionRequested:
                                long pos = edocDataStream.Position;
                                _req = briefcaseImporter.TellPosition(pos);
                                _status.Progress = 10;
                                break;
                            // Importer is busy; sleeps 100 ms and polls again with FinishedWait.
                            case BriefcaseRequestType.Wait:
                                System.Threading.Thread.Sleep(100);
                                _req = briefcaseImporter.FinishedWait();
                                break;
                            // Builds the template list for the client from each briefcase
                            // template: its proposed strategy, name, current match and the names
                            // of all valid matches. canCreateTemplate records whether the session
                            // has the TemplateAndFieldDefManagement privilege.
                            case BriefcaseRequestType.MatchTemplates:
                                Session session = briefcaseImporter.Session;
                                bool fieldEditingPrivileges = true;
                                if (fieldEditingPrivileges)
                                {
                                    bool hasManageTemplateMatchPrivilege = session.HasAnyPrivileges(Privileges.TemplateAndFieldDefManagement);
                                    BriefcaseFieldMatchStrategy fieldStrategy = (hasManageTemplateMatchPrivilege)
                                                                                    ? BriefcaseFieldMatchStrategy.AssignValue
                                                                                        : BriefcaseFieldMatchStrategy.NoMatch;
                                    BriefcaseTemplateMatchStrategy templateStrategy = (hasManageTemplateMatchPrivilege)
                                                                                        ? BriefcaseTemplateMatchStrategy.CreateNew
                                                                                            : BriefcaseTemplateMatchStrategy.NoMatch;
                                    _metadata = new BriefcaseTemplateConfigureInfoList();
                                    _metadata.canCreateTemplate = hasManageTemplateMatchPrivilege;

                                    foreach (var templateInfo in _req.MatchTemplates)
                                    {
                                        var t = new BriefcaseTemplateConfigureInfo();
                                        // The strategy is stored as an int; SetMetaData casts it
                                        // back to BriefcaseTemplateMatchStrategy when applying the
                                        // user's choice.
                                        t.action = (int)templateInfo.MatchStrategy;
                                        t.name = templateInfo.Name;
                                        if (templateInfo.MatchTemplate != null)
                                        {
                                            t.matchTemplate = templateInfo.MatchTemplate.Name;
                                        }
                                        else
                                        {
                                            t.matchTemplate = null;
                                        }
                                        // Starts equal to the matched template's name, or null
                                        // when there is none; the client may change it, and
                                        // SetMetaData compares against it.
                                        t.briefcaseTemplateName = t.matchTemplate;

                                        System.Collections.ObjectModel.ReadOnlyCollection<Obnevio.RepositoryAccess.TemplateInfo> templates = templateInfo.GetValidMatches();
                                        t.validTemplateNames = new string[templates.Count];
                                        int i = 0;

                                        foreach (Obnevio.RepositoryAccess.TemplateInfo template in templates)
                                        {
                                            t.validTemplateNames[i++] = template.Name;
                                        }

                                        _metadata.Add(t);
                                    }
                                }
                                
                                _metadata.MakeBriefcaseInfoList();

                                // When there is nothing for the user to decide, matching completes
                                // at once at 80; otherwise the loop stops at 50 and waits for
                                // SetMetaData.
                                if (_metadata.BriefcaseInfo == null || !_metadata.BriefcaseInfo.Any())
                                {
                                    _req = briefcaseImporter.FinishedMatchingTemplates();
                                    _status.Progress = 80;
                                }
                                else
                                {
                                    _stage = ImportBriefCaseStage.WaitingforMetadata;
                                    _status.Progress = 50;
                                    done = true;
                                }
                              
                                break;
                            // Importer errors are reported as one string joined with " , " only
                            // when ErrorCode is non-zero; the importer is closed either way.
                            case BriefcaseRequestType.Finished:
                                _status.Progress = 100;
                                _stage = ImportBriefCaseStage.Finished;
                                if (briefcaseImporter.LongOperation.ErrorCode != 0)
                                {
                                    _status.Error = String.Join(" , ", briefcaseImporter.LongOperation.ErrorStrings);
                                }
                                briefcaseImporter.Close();
                                done = true;
                                break;
                            default: done = true;
                                break;
                        }
                    }
                    

                   
                    // The importer is stored only when the loop stopped somewhere other than the
                    // password wait (20) or completion (100), such as the metadata pause at 50.
                    if (_status.Progress != 20 && _status.Progress != 100)
                    {
                        AddBriefCaseImporter();
                    }


                }
                catch (Exception e)
                {
                    // An error inside the loop is recorded on the status instead of rethrown, so
                    // the stream is still closed and the status still saved.
                    _status.Error = e.Message;
                }
                edocDataStream.Close();
                UpdateStatus();
                // Only the password wait keeps the uploaded file; every other outcome, including
                // the metadata pause, deletes it.
                if (_status.Progress != 20)
                {
                    
                    DeleteEdocLocalCopy();
                }
            }
            catch (Exception ex)
            {
                // If something blows chunks, make sure the exception is logged.
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical);
                // Cancel the import
                if (briefcaseImporter != null)
                {
                    briefcaseImporter.CancelImport();
                    briefcaseImporter.Close();
                }
                // Close the stream
                if (edocDataStream != null)
                    edocDataStream.Close();
                UpdateStatus();
                DeleteEdocLocalCopy();

                // Rethrow ex
                throw;
            }
        }

        /// <summary>
        /// Copies the import status to the operation status store
        /// </summary>
        private void UpdateStatus()
        {
            // Reading StatusForStorage rebuilds ExtraInfo from the fields before UpdateOpStatus
            // publishes it.
            _status = StatusForStorage;
            UpdateOpStatus();
        }
 
        /// <summary>
        /// Resumes a paused import with the user's choices: answers password and wait requests,
        /// applies field and template strategies at MatchTemplates, then continues until Finished.
        /// A null metadata is treated as an empty list, whose ignoreAll is whatever the new list
        /// holds by default.
        /// </summary>
        public void SetMetaData(BriefcaseTemplateConfigureInfoList metadata)
        {
            if (metadata == null)
            {
                metadata = new BriefcaseTemplateConfigureInfoList();
            }
            try
            {
                bool done = false;
                while (!done)
                {
                    switch (_req.RequestType)
                    {
                        case BriefcaseRequestType.PasswordRequested:
                            if (m_Password != null)
                            {
                                briefcaseImporter.Password = m_Password;
                                _req = briefcaseImporter.FinishedPassword();
                                if (_req.RequestType != BriefcaseRequestType.PasswordRequested)
                                {
                                    break;
                                }
                            }
                            break;
                        case BriefcaseRequestType.Wait:
                            System.Threading.Thread.Sleep(100);
                            _req = briefcaseImporter.FinishedWait();
                            break;
                        case BriefcaseRequestType.MatchTemplates:
                            Session session = briefcaseImporter.Session;
                            bool fieldEditingPrivileges = true;
                            if (fieldEditingPrivileges)
                            {
                                bool hasManageTemplateMatchPrivilege = session.HasAnyPrivileges(Privileges.TemplateAndFieldDefManagement);
                                BriefcaseFieldMatchStrategy fieldStrategy = (hasManageTemplateMatchPrivilege)
                                                                                ? BriefcaseFieldMatchStrategy.AssignValue
                                                                                    : BriefcaseFieldMatchStrategy.NoMatch;

                                // Each briefcase field with valid matches is checked against them
                                // in order; a field with none gets the privilege-based strategy
                                // (AssignValue or NoMatch).
                                foreach (var field in _req.MatchFields)
                                {
                                    if (field.ValidMatches.Count > 0)
                                    {
                                        List<int> fieldIds = new List<int>();
                                        foreach (int fieldID in field.ValidMatches)
                                        {
                                            fieldIds.Add(fieldID);
                                        }
                                        int count = fieldIds.Count;
                                        // middle is 1-based and result starts non-zero so the loop
                                        // runs at least once. Example: valid ids [7, 9] where
                                        // field 9 has the same name; the first compare is
                                        // non-zero, the second returns 0 and the loop stops with
                                        // me set to field 9.
                                        int middle = 1;
                                        int result = 1;
                                        FieldInfo me = null;
                                        // Searches the briefcase field's valid matches, in order,
                                        // for a field whose name equals it, comparing names
                                        // ordinally.
                                        while (middle <= count && result != 0)
                                        {
                                            me = Field.GetInfo(fieldIds[middle - 1], briefcaseImporter.Session);
                                            result = string.Compare(me.Name, field.Name, StringComparison.Ordinal);
                                            middle++;
                                        }
                                        // An exact name match maps the field to the existing
                                        // definition with MatchOnNameAndType, unless ignoreAll
                                        // asks for NoMatch.
                                        if (result == 0)
                                        {
                                            field.Name = me.Name;
                                            field.MatchField = me;
                                            field.MatchStrategy = (metadata.ignoreAll) ? BriefcaseFieldMatchStrategy.NoMatch :
                                                                                     BriefcaseFieldMatchStrategy.MatchOnNameAndType;
                                        }
                                        else
                                        {
                                            field.MatchStrategy = fieldStrategy;
                                        }
                                    }
                                    else
                                    {
                                        field.MatchStrategy = fieldStrategy;
                                    }
                                }

                                // ignoreAll sets NoMatch on every template, so no template is
                                // matched or created.
                                if (metadata.ignoreAll)
                                {
                                    int countTemplate = _req.MatchTemplates.Count;
                                    for (int i = 0; i < countTemplate; i++)
                                    {
                                        BriefcaseTemplateInfo template = _req.MatchTemplates[i];
                                        template.MatchStrategy = BriefcaseTemplateMatchStrategy.NoMatch;
                                       
                                    }
                                }
                                else
                                {
                                    hasManageTemplateMatchPrivilege = session.HasAnyPrivileges(Privileges.TemplateAndFieldDefManagement);
                                    int index = 0;
                                    foreach (var template in _req.MatchTemplates)
                                    {
                                        // Choices are paired with templates by position; the name
                                        // check makes a choice apply only when the client's entry
                                        // at that index names the same template.
                                        var t1 = metadata.BriefcaseInfo[index++];
                                        if (t1.name == template.Name)
                                        {
                                            // Applies the user's action, cast back from the int
                                            // sent by ImportEdoc.
                                            if (t1.action != (int)template.MatchStrategy)
                                            {
                                                template.MatchStrategy = (BriefcaseTemplateMatchStrategy)t1.action;
                                            }

                                            // CreateNew is downgraded to NoMatch when the session
                                            // lacks the template management privilege, whatever
                                            // the client sent.
                                            if (template.MatchStrategy == BriefcaseTemplateMatchStrategy.CreateNew &&
                                                    !hasManageTemplateMatchPrivilege)
                                            {
                                                template.MatchStrategy = BriefcaseTemplateMatchStrategy.NoMatch;
                                            }
                                            // Mapping with no template yet: an empty name cancels
                                            // the mapping; otherwise the template is looked up by
                                            // matchTemplate, and if that lookup throws the
                                            // briefcase template is renamed to
                                            // briefcaseTemplateName instead.
                                            if (template.MatchStrategy == BriefcaseTemplateMatchStrategy.MapTemplate && template.MatchTemplate == null)
                                            {
                                                if (t1.briefcaseTemplateName == "")
                                                {
                                                    template.MatchStrategy = BriefcaseTemplateMatchStrategy.NoMatch;
                                                    continue;
                                                }
                                                try
                                                {
                                                    template.MatchTemplate = Template.GetInfo(t1.matchTemplate, session);
                                                }
                                                catch (Exception)
                                                {
                                                    template.Name = t1.briefcaseTemplateName;
                                                }
                                            }
                                            else if (template.MatchTemplate != null && t1.briefcaseTemplateName != template.MatchTemplate.Name)
                                            {
                                                if (t1.briefcaseTemplateName == "")
                                                {
                                                    template.MatchStrategy = BriefcaseTemplateMatchStrategy.NoMatch;
                                                    continue;
                                                }
                                                if (template.MatchStrategy == BriefcaseTemplateMatchStrategy.NoMatch) continue;
                                                try
                                                {
                                                    template.MatchTemplate = Template.GetInfo(t1.matchTemplate, session);
                                                }
                                                catch (Exception)
                                                {
                                                    template.Name = t1.briefcaseTemplateName;
                                                }
                                            }
                                            else if (t1.briefcaseTemplateName != null && t1.briefcaseTemplateName != template.Name)
                                            {
                                                template.Name = t1.briefcaseTemplateName;
                                            }

                                            // Mapping onto an existing template requires modify
                                            // rights on each of its fields; one field without them
                                            // throws "Access denied", and the catch below cancels
                                            // the whole import.
                                            if (template.MatchStrategy != BriefcaseTemplateMatchStrategy.NoMatch
                                                    && template.MatchTemplate!=null)
                                            {
                                                foreach (var field in template.MatchTemplate.Fields)
                                                {   
                                                    WAMFieldDefinition edfield = new WAMFieldDefinition(field, this.repo);
                                                    if (!edfield.canModify)
                                                    {
                                                        throw new Exception("Access denied");                                                       
                                                    }
                                                }                                               
                                            }
                                        }
                                    }
                                }

                              
                            }
                            this.Progress = 80;
                            // Hands the applied strategies back to the importer, which returns the
                            // next request.
                            _req = briefcaseImporter.FinishedMatchingTemplates();
                            break;
                        case BriefcaseRequestType.Finished:
                            if (briefcaseImporter.LongOperation.ErrorCode != 0)
                            {
                                _status.Error = String.Join(" , ", briefcaseImporter.LongOperation.ErrorStrings);
                            }
                            _status.Progress = 100;
                            _stage = ImportBriefCaseStage.Finished;
                            briefcaseImporter.Close();
                            done = true;
                            break;
                        default: done = true;
                            break;
                    }
                }
                // The importer is not needed after the loop ends, so its storage entry is removed
                // before the status is saved.
                RemoveBriefCaseImporter();
                UpdateStatus();
            }
            catch (Exception e)
            {
                _status.Error = e.Message;
                briefcaseImporter.CancelImport();
                briefcaseImporter.Close();
                RemoveBriefCaseImporter();
                UpdateStatus();
            }

        }
        /// <summary>
        /// Runs the passed in cmd
        /// </summary>
        /// <param name="cToken">cancellation token for the operation. Shared by cancellation token source and all operation tasks</param>
        protected override void Run(CancellationToken cToken)
        {
            // Outside InProc session state, a timer fires at once and then every 2000 ms to check
            // for cancellation and push the status. InProc gives a null resource, which using
            // accepts and does not dispose.
            using (Config.Mode == SessionStateMode.InProc ? null :
               new System.Threading.Timer(delegate(Object state)
               {
                   CheckIsCanceledAndCleanUp();
                   if (!IsCancelled)
                   {
                       UpdateOpStatus();
                   }
               }, null, 0, 2000))
            {
                // Opens the repository named by the operation; ImportEdoc and SetMetaData use
                // repo.
                repo = cm.ConnectionManager.GetRepositoryByName(m_repoName, false, "", "");
               
                VolumeInfo volume = repo.VolumeCache.GetVolumeInfo(m_volume, repo.Session);
                // Both CreateEntry and CreateFolder rights on the volume are required; missing
                // either one stops with ACCESS_IS_DENIED.
                if (!EnumHelper.HasAll(volume.GetEffectiveRights(), VolumeRights.CreateEntry)
                        || !EnumHelper.HasAll(volume.GetEffectiveRights(), VolumeRights.CreateFolder))
                {
                    _status.Error = StringTable.GetString("ACCESS_IS_DENIED");
                    this.UpdateOpStatus();
                    return;
                }

                if (cToken.IsCancellationRequested)
                {
                    return;
                }
                // A read-only or locked volume is refused with the same message.
                if (volume.IsReadOnly || volume.IsLocked)
                {
                    _status.Error = StringTable.GetString("ACCESS_IS_DENIED");
                    this.UpdateOpStatus();
                    return;
                }

                FolderInfo destinationFolder = repo.OpenEntries.GetEntry(m_parentFolderId, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as FolderInfo;
            
                if (cToken.IsCancellationRequested)
                {
                    return;
                }

                // Chooses the path: stored template choices resume through SetMetaData, otherwise
                // an uploaded file starts ImportEdoc; with neither, nothing runs.
                if (_metadatasetup != null)
                {
                    this.SetMetaData(_metadatasetup);
                }
                else if (filetoken != null)
                {
                    ImportEdoc(cToken);
                }             

                // Final status push for out-of-process session state, skipped once cancelled.
                if (Config.Mode != SessionStateMode.InProc && !IsCancelled)
                {
                    this.UpdateOpStatus();
                }
            }
        }
    }
}
