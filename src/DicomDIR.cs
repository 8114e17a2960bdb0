/*
 * Builds a DICOMDIR for a CD image folder and reads one back. CreateDicomDIR copies each input
 * image into FILESET/patient/study/series/N under the CD path through JerarquicalOrg.
 * StandarizeNames then renames folders whose names fail the eight-character uppercase check to
 * counters, and FileSetParsing walks the resulting tree to emit a flat, depth-first sequence of
 * PATIENT, STUDY, SERIES and IMAGE records. The file is written, reloaded in UpdateOffsets to fill
 * the byte offsets that link the records, and written again; the headers read in the first step
 * reach FileSetParsing in a SortedList keyed by the copied file's name. LoadDicomDIR walks the
 * same flat sequence and rebuilds a Patient/Study/Series/Instance tree from it.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using RenbeBex.data;
using RenbeBex.raw;
using RenbeBex.util;
using QUALAROCommon;


namespace RenbeBex  
{
    /// <summary>
    /// Every member is static and no field is kept, so calls share state only through the file
    /// system and the static CUIDGenerator settings.
    /// </summary>
    public class DicomDIR
    {
        /// <summary>
        /// Has nothing to set up; the static methods are used without an instance.
        /// </summary>
        public DicomDIR()
        {
        }

        /// <summary>
        /// Generates the DICOMDIR file structure adequat to the CD. 
        /// </summary>
        /// <param name="inputFiles">The filename array with all the images files</param>
        /// <param name="dicomDirFile">The filename of a new DICOMDIR file</param>
        /// <param name="cdCreationPath">The location of the CD in the hard disk where to arrange the DICOMDIR and dicom files
        /// or just the DICOMDIR in case of compressed image transferSyntax</param>
        /// <returns></returns>
        public static bool CreateDicomDIR(string[] inputFiles, string dicomDirFile, string cdCreationPath)
        {
            // Passes "DICOMDIR" as the File-set ID written into the dataset; the other overload
            // does all the work.
            return CreateDicomDIR(inputFiles, dicomDirFile, cdCreationPath, "DICOMDIR");
        }

        /// <summary>
        /// Generates the DICOMDIR file structure adequat to the CD. 
        /// </summary>
        /// <param name="inputFiles">The filename array with all the images files</param>
        /// <param name="dicomDirFile">The filename of a new DICOMDIR file</param>
        /// <param name="cdCreationPath">The location of the CD in the hard disk where to arrange the DICOMDIR and dicom files
        /// or just the DICOMDIR in case of compressed image transferSyntax</param>
        /// <param name="file_setID">Name of the FSet</param>
        /// <returns></returns>
        public static bool CreateDicomDIR(string[] inputFiles, string dicomDirFile, string cdCreationPath, string file_setID)
        {
            // Stays false only until the try block finishes; every failure path throws, so a value
            // that is returned is always true.
            bool ok = false;

            //fins al punt b), el contingut del cdCreationPath nomes es el contingut del FILESET
            string cdFileSet = Path.Combine(cdCreationPath, "FILESET");
            // All copied images go under cdCreationPath/FILESET, and FileSetParsing writes
            // "FILESET" as the first Referenced File ID component, so the folder name and that
            // component must change together. An existing empty FILESET folder is reused as it is.
            if (Directory.Exists(cdFileSet))
            {
                // A FILESET holding any file or subfolder counts as leftover data; FileSetParsing
                // walks every folder beneath it, so stale content would be walked along with the
                // new copies.
                if ((Directory.GetDirectories(cdFileSet).Length != 0) || (Directory.GetFiles(cdFileSet).Length != 0))
                {
                    Logator.Info("Can't create DICOMDIR structure:: FileSet folder present with data");
                    // A file set left with no DICOMDIR beside it is removed with all it holds, and the
                    // folder made anew; one whose DICOMDIR is still there stays, as the call is refused below.
                    if (!File.Exists(dicomDirFile))
                    {
                        // The recursive delete removes every leftover patient folder; the empty
                        // folder is recreated so JerarquicalOrg can create patient folders inside
                        // it.
                        Directory.Delete(cdFileSet, true);
                        Directory.CreateDirectory(cdFileSet);
                    }
                }
            }
            else
            {
                // Directory.CreateDirectory also creates cdCreationPath itself if it does not
                // exist yet.
                Directory.CreateDirectory(cdFileSet);
            }

            // Runs after the FILESET cleanup, so when a DICOMDIR is present a non-empty FILESET is
            // left untouched and the call ends here with an exception rather than a false return.
            if (File.Exists(dicomDirFile))
            {
                Logator.Error("Can't create DICOMDIR structure:: DicomDIR file already present");
                throw new Exception("Can't create DICOMDIR structure:: DicomDIR file already present");
            }

            // Any exception from the steps below, including copy or rename failures the helpers
            // have already logged, is wrapped in one generic Exception; files copied before the
            // failure stay on disk.
            try
            {
                //Es crea una estructura per a calcular després el FilesSet
                //a) Es carreguen les capçaleres de les imatges, i es creen directoris i es copien els fitxers
                //   Es retorna una estructura per a calcular l'arbre
                SortedList jerarquicalFiles = DicomDIR.JerarquicalOrg(inputFiles, cdFileSet);

                //c) en aquest punt podem empaquetar al nivell de cdCreation
                //   Es normalitza el nom dels directoris
                StandarizeNames(cdFileSet);

                //e.1) Es construeix el FileSet
                Dataset dicomdirDataset = DicomDIR.FileSetParsing(new DirectoryInfo(cdFileSet), jerarquicalFiles, file_setID);

                //e.2) S'escriu l'arxiu i es calculen les longituds
                DcmEncodeParam encodeParam = new DcmEncodeParam(ByteOrder.LITTLE_ENDIAN, true, false, false, true, false, false);
                // First write: the directory records still hold zero offsets, but writing gives
                // every item a byte position in the file, and those positions are what the records
                // must point to.
                using (FileStream file_stream = new FileInfo(dicomDirFile).OpenWrite())
                    dicomdirDataset.WriteFile(file_stream, encodeParam);
                // Reloads the file just written so each item carries its ItemOffset, and gets back
                // a dataset with the link offsets filled in; the in-memory dataset from
                // FileSetParsing is dropped.
                dicomdirDataset = DicomDIR.UpdateOffsets(dicomDirFile);
                // Same encoding as the first write; the offsets are fixed-width UL values, so
                // swapping zeros for real offsets leaves every item at the position that was
                // measured, which holds only if the encoding does not change between the two
                // writes.
                encodeParam = new DcmEncodeParam(ByteOrder.LITTLE_ENDIAN, true, false, false, true, false, false);
                // Overwrites the same file with the linked records.
                using (FileStream file_stream = new FileInfo(dicomDirFile).OpenWrite())
                    dicomdirDataset.WriteFile(file_stream, encodeParam);

                ok = true;
            }
            catch (Exception e)
            {
                // The original exception is kept as InnerException; at the top level callers see
                // only this message.
                throw new Exception("Error creating the DICOMDIR file", e);
            }
            return ok;
        }


        /// <summary>
        /// Loads the DICOMDIR dataset into a Fileset data structure.
        /// </summary>
        /// <param name="cdPath">The path where the DICOMDIR file is located.</param>
        /// <returns>The fileset instance which represents the DICOMDIR dataset</returns>
        /// <exception cref="IOException">In case of error when working over the file.</exception>
        public static RenbeBex.data.FileSet LoadDicomDIR(string cdPath)
        {
            Dataset dicomdirDataset;

            // Looks only for an entry named DICOMDIR directly inside cdPath, not in subfolders;
            // the Referenced File IDs read below are also resolved against cdPath.
            DirectoryInfo folder = new DirectoryInfo(cdPath);
            FileInfo[] filelist = folder.GetFiles("DICOMDIR");
            if (filelist.Length == 1)
            {
                // Reads the DICOMDIR with the same header loader that JerarquicalOrg uses for
                // images.
                dicomdirDataset = FFormat.LoadHeader(filelist[0].FullName);
            }
            else
                throw new FileNotFoundException("Error: DICOMDIR file not found in the CD or more than one (ambiguous) found");

            FileSet fileSetCD = new FileSet();
            // These Patient, Study and Series objects are placeholders: records met before any
            // parent of the matching level attach to them, and since they are never added to
            // fileSetCD such records do not appear in the result.
            Patient patientFileSetCD = new Patient();
            Study studyFileSetCD = new Study();
            Series seriesFileSetCD = new Series();
            Instance instanceFileSetCD = new Instance();

            //el dataset està serialitzat en format recursiu per carpetes
            fileSetCD.FileSetID = dicomdirDataset.GetString(TagDictionary.FILE_SET_ID );
            // All records sit in one flat sequence in file order; the loop does not follow the
            // offset links but relies on each record coming after its parent, as FileSetParsing
            // writes them.
            SQElement sequenceRootItems = (SQElement)dicomdirDataset.Get(TagDictionary.DIRECTORY_RECORD_SEQUENCE);
            for (int i = 0; i < sequenceRootItems.vm(); i++)
            {
                Dataset currentDataset = sequenceRootItems.GetItem(i);
                String dataRecordType = currentDataset.GetString(TagDictionary.DIRECTORY_RECORD_TYPE);
                // Each branch keeps the latest object of its level in a variable outside the loop,
                // so the next lower-level record attaches to the most recent parent; a new PATIENT
                // leaves the study and series variables pointing at the previous patient's objects
                // until a new STUDY or SERIES arrives.
                switch (dataRecordType)
                {
                    #region Directory field

                    case "PATIENT":
                        patientFileSetCD = new Patient();
                        patientFileSetCD.PatientID = currentDataset.GetString(TagDictionary.PATIENT_ID );
                        patientFileSetCD.PatientName = currentDataset.GetString(TagDictionary.PATIENT_NAME );
                        fileSetCD.Patients.Add(patientFileSetCD);
                        break;
                    case "STUDY":
                        studyFileSetCD = new Study();
                        studyFileSetCD.StudyInstanceUID = currentDataset.GetString(TagDictionary.STUDY_INSTANCE_UID );
                        studyFileSetCD.StudyDate = currentDataset.GetString(TagDictionary.STUDY_DATE );
                        studyFileSetCD.StudyTime = currentDataset.GetString(TagDictionary.STUDY_TIME );
                        studyFileSetCD.StudyDescription = currentDataset.GetString(TagDictionary.STUDY_DESCRIPTION );
                        patientFileSetCD.Studies.Add(studyFileSetCD);
                        break;
                    case "SERIES":
                        seriesFileSetCD = new Series();
                        seriesFileSetCD.SeriesInstanceUID = currentDataset.GetString(TagDictionary.SERIES_INSTANCE_UID );
                        seriesFileSetCD.SeriesDescription = currentDataset.GetString(TagDictionary.SERIES_DESCRIPTION );
                        seriesFileSetCD.Modality = currentDataset.GetString(TagDictionary.MODALITY );
                        studyFileSetCD.Series.Add(seriesFileSetCD);
                        break;
                    case "IMAGE":
                        instanceFileSetCD = new Instance();
                        instanceFileSetCD.SopInstanceUID = currentDataset.GetString(TagDictionary.REFERENCED_SOP_INSTANCE_UID_IN_FILE );
                        instanceFileSetCD.DirectoryRecordType = currentDataset.GetString(TagDictionary.DIRECTORY_RECORD_TYPE );

                        // The Referenced File ID is multi-valued with one path component per
                        // value; they are joined onto cdPath with the platform separator, so
                        // FILESET, 0, 1, 2, 5 becomes cdPath/FILESET/0/1/2/5.
                        string[] sFiles = currentDataset.GetStrings(TagDictionary.REFERENCED_FILE_ID);
                        instanceFileSetCD.FileNamePath = cdPath;
                        foreach (string soneFile in sFiles)
                        {
                            instanceFileSetCD.FileNamePath += Path.DirectorySeparatorChar + soneFile;
                        }
                        instanceFileSetCD.SopClassUID = currentDataset.GetString(TagDictionary.REFERENCED_SOP_CLASS_UID_IN_FILE );
                        instanceFileSetCD.TransferSyntaxUID = currentDataset.GetString(TagDictionary.TRANSFER_SYNTAX_UID_IN_FILE );
                        seriesFileSetCD.Instances.Add(instanceFileSetCD);
                        break;
                     #endregion
                    // Any other record type is stored as an Instance of the current series, with
                    // its type kept in DirectoryRecordType so callers can tell it apart; no
                    // transfer syntax is read for it.
                    default:
                        instanceFileSetCD = new Instance();
                        instanceFileSetCD.DirectoryRecordType = currentDataset.GetString(TagDictionary.DIRECTORY_RECORD_TYPE );

                        string[] sFiles2 = currentDataset.GetStrings(TagDictionary.REFERENCED_FILE_ID);
                        instanceFileSetCD.FileNamePath = cdPath;
                        foreach (string soneFile in sFiles2)
                        {
                            instanceFileSetCD.FileNamePath += Path.DirectorySeparatorChar + soneFile;
                        }
                        instanceFileSetCD.SopClassUID = currentDataset.GetString(TagDictionary.REFERENCED_SOP_CLASS_UID_IN_FILE );
                        instanceFileSetCD.SopInstanceUID = currentDataset.GetString(TagDictionary.REFERENCED_SOP_INSTANCE_UID_IN_FILE ); 

                        seriesFileSetCD.Instances.Add(instanceFileSetCD);
                        break;
                }
            }
            return fileSetCD;
        }


        #region PrivateMethods

        /// <summary>
        /// Copies the original files in the CD location and orders them in a hierarchical folder structure.
        /// </summary>
        /// <param name="files">Original files</param>
        /// <param name="cdCreationPath">CD path in the file system</param>
        /// <returns>Returns a SortedList whith the file name and the original dataset as elements</returns>
        private static SortedList JerarquicalOrg(string[] files, string cdCreationPath)
        {
            //kees the files in order
            SortedList keepFilesInOrder = new SortedList();
            // Counter that names each copy and keys its header; it rises only after a successful
            // copy, so names run 0, 1, 2 and so on in input order.
            int files_count = 0;
            
            //we order the files by patient , study , series and instance
            foreach (string file in files)
            {
                try
                {
                    // Only the header is read; it is kept for FileSetParsing, which copies
                    // patient, study, series and image attributes from it.
                    Dataset dataSet = FFormat.LoadHeader(file);

                    string patientIDx = dataSet.GetString(TagDictionary.PATIENT_ID );
                    // The patient, study and series values from the header become nested folder
                    // names; CombineWithinFolder rejects any value that would resolve outside the
                    // FILESET folder.
                    string cdPatientPath = CombineWithinFolder(cdCreationPath, cdCreationPath, patientIDx);
                    // The existence check lets later images with the same patient, study or series
                    // reuse the folder made for an earlier one.
                    if (!Directory.Exists(cdPatientPath))
                    {
                        Directory.CreateDirectory(cdPatientPath);
                    }
                    string studyInstanceIDx = dataSet.GetString(TagDictionary.STUDY_INSTANCE_UID );
                    cdPatientPath = CombineWithinFolder(cdCreationPath, cdPatientPath, studyInstanceIDx);
                    if (!Directory.Exists(cdPatientPath))
                    {
                        Directory.CreateDirectory(cdPatientPath);
                    }
                    string seriesInstanceIDx = dataSet.GetString(TagDictionary.SERIES_INSTANCE_UID );
                    cdPatientPath = CombineWithinFolder(cdCreationPath, cdPatientPath, seriesInstanceIDx);
                    if (!Directory.Exists(cdPatientPath))
                    {
                        Directory.CreateDirectory(cdPatientPath);
                    }

                    FileInfo cf = new FileInfo(file);
                    // The copy is named by the counter alone, without extension, so the fourth
                    // input becomes .../series/3; such digit-only names pass the eight-character
                    // check while fewer than 100,000,000 files are copied.
                    cdPatientPath = Path.Combine(cdPatientPath, files_count.ToString());
                    // CopyTo without overwrite throws if the target exists; counter names are new
                    // within one run, and FILESET was emptied or created beforehand.
                    cf.CopyTo(cdPatientPath);

                    // Keys are compared as strings, so the list orders "10" before "2";
                    // FileSetParsing only looks entries up by key, so this order is not relied on.
                    keepFilesInOrder.Add(files_count.ToString(), dataSet);
                    files_count++;
                }
                 catch (Exception e)
                 {
                     // Logs the failing file and rethrows, stopping at the first bad file; images
                     // copied before it remain in FILESET.
                     Logator.Error("Error adding file: " + file, e);
                    throw new Exception("Error adding file: " + file, e);
                }
            }
            return keepFilesInOrder;
        }

        /// <summary>
        /// Combines a folder name taken from an image header with a parent path and makes sure the result stays inside the base folder.
        /// </summary>
        /// <param name="basePath">The folder the result must stay inside.</param>
        /// <param name="parentPath">The parent path.</param>
        /// <param name="name">The folder name to append.</param>
        /// <returns>The combined path.</returns>
        private static string CombineWithinFolder(string basePath, string parentPath, string name)
        {
            string combined = Path.Combine(parentPath, name);
            // Both paths are made absolute and stripped of trailing separators so that ".."
            // segments and a trailing slash do not change the comparison.
            string root = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(combined).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Testing against root plus a separator keeps a sibling such as FILESET2 from passing
            // as inside FILESET. For example, base C:/cd/FILESET with name ../x resolves to
            // C:/cd/x and is rejected; an absolute name replaces the parent in Path.Combine and is
            // rejected the same way. A name resolving to the base itself, such as an empty string
            // or ".", is accepted.
            if (!full.Equals(root, StringComparison.OrdinalIgnoreCase) &&
                !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Folder name leads outside the file-set folder: " + name);
            }
            // Returns the combined path as built, not the full path that was checked.
            return combined;
        }


        /// <summary>
        /// Standarizes the filenames according to ISO9960-LEVEL1.
        /// </summary>
        /// <param name="directory">The directory path in the file system.</param>
        private static void StandarizeNames(string directory)
        {
            // Works bottom-up: only a folder with no files is descended into, so the recursion
            // stops at series folders, and the copied image files are never renamed.
            string[] filelist = Directory.GetFiles(directory);
            string[] directorylist = Directory.GetDirectories(directory);
           
            int index = 0;
            if (filelist.Length == 0)
            {
                foreach (string folder in directorylist)
                {
                    try
                    {
                        // Children are handled before this folder is moved, so their paths are
                        // still valid while they are renamed.
                        StandarizeNames(folder);
                        DirectoryInfo n = new DirectoryInfo(folder);
                        // Names that pass the check are kept; each other one gets the next counter
                        // of this parent, so two study folders named by dotted UIDs under one
                        // patient become 0 and 1.
                        if (!DicomDIR.standardFileID(n.Name))
                        {
                            n.MoveTo(Path.Combine(n.Parent.FullName, index.ToString() ));
                            index += 1;
                        }
                    }
                    catch (Exception e)
                    {
                        // Stops at the first failed rename with the folder logged; folders renamed
                        // before it keep their new names.
                        Logator.Error("Error moving folder: " + folder, e);
                        throw new Exception("Error moving folder: " + folder, e);
                    }
                }
            }
        }

        /// <summary>
        /// Checks if a string accomplish with ISO9960-LEVEL1 constraint.
        /// </summary>
        /// <param name="s">The string to compare.</param>
        /// <returns>True or false.</returns>
        private static bool standardFileID(String s)
        {
            // Accepts up to eight characters from A-Z, 0-9, space and underscore; lower-case
            // letters and dots fail, so "PAT_01" passes while "1.2.3" and "pat01" do not. An empty
            // name passes.
            bool goodID = true;
            if (s.Length > 8)
            {
                goodID = false;
            }
            else
            {
                char[] chain = s.ToCharArray();
                foreach (char c in chain)
                {
                    // The loop ends at the first character outside the allowed set.
                    if ((c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != 0x20 && c!='_')
                    {
                        goodID = false;
                        break;
                    }
                }
            }
            return goodID;

        }


        /// <summary>
        /// Builds the DICOMDIR dataset structure.
        /// </summary>
        /// <param name="fileSetDir">The DirectoryInfo object pointing to the CD structure.</param>
        /// <param name="datasetList">The file list with all the image files and the headers.</param>
        /// <param name="file_setID">Name of the FSet</param>
        /// <returns>The build dataset</returns>
        private static Dataset FileSetParsing(DirectoryInfo fileSetDir, SortedList datasetList, string file_setID)
        {
            // Walks FILESET exactly three folder levels deep and then lists files; files at the
            // upper levels and folders inside series folders are not visited.
            DirectoryInfo[] lvlFileSet, lvlPatient, lvlStudy;
            FileInfo[] lvlSeries;

            Dataset dicomdirDataset = new Dataset();
            // Every record goes into this one root sequence in depth-first order: a patient, then
            // its studies, each study followed by its series, each series by its images;
            // UpdateOffsets derives all link offsets from this order.
            SQElement sequenceRootItems = dicomdirDataset.PutSQ(TagDictionary.DIRECTORY_RECORD_SEQUENCE);

            lvlFileSet = fileSetDir.GetDirectories();
            if (lvlFileSet.Length != 0)
            {
                foreach (DirectoryInfo lvl1 in lvlFileSet)  //lvl1 is de directory patientID
                {
                    lvlPatient = lvl1.GetDirectories();

                    if (lvlPatient.Length != 0)
                    {
                        for (int i = 0; i < lvlPatient.Length; i++)  //lvl2  is the directory study ID
                        {
                            lvlStudy = lvlPatient[i].GetDirectories();

                            if (lvlStudy.Length != 0)
                            {
                                for (int j = 0; j < lvlStudy.Length; j++)  //lvl3 is the directory with the series ID
                                {
                                    lvlSeries = lvlStudy[j].GetFiles();

                                    if (lvlSeries.Length != 0)
                                    {
                                        for (int k = 0; k < lvlSeries.Length; k++)  // the img files
                                        {
                                            Dataset sequenceItem = null;
                                            // Copied files are named by the JerarquicalOrg
                                            // counter, so the file name is the SortedList key for
                                            // its header.
                                            int index = datasetList.IndexOfKey(lvlSeries[k].Name);
                                            Dataset original_dataset = (Dataset)datasetList.GetByIndex(index);

                                            // A record for a higher level is written only together
                                            // with the first image of its first child: PATIENT
                                            // when study index i, series index j and file index k
                                            // are all 0, STUDY when j and k are 0, SERIES when k
                                            // is 0. Their attributes are therefore taken from that
                                            // one image's header.
                                            if (i == 0 && j == 0 && k == 0)
                                            {
                                                sequenceItem = new Dataset();
                                                sequenceItem.PutCS(TagDictionary.SPECIFIC_CHARACTER_SET, original_dataset.GetString(TagDictionary.SPECIFIC_CHARACTER_SET));
                                                // Link offsets start at 0 and are filled in by
                                                // UpdateOffsets after the first write; a record with
                                                // no next sibling keeps 0.
                                                sequenceItem.PutUL(TagDictionary.OFFSET_OF_THE_NEXT_DIRECTORY_RECORD , 0); //OK
                                                sequenceItem.PutUL(TagDictionary.OFFSET_OF_REFERENCED_LOWER_LEVEL_DIRECTORY_OR_FILE_ID, 0);
                                                sequenceItem.PutPN(TagDictionary.PATIENT_NAME, original_dataset.GetString(TagDictionary.PATIENT_NAME));
                                                sequenceItem.PutLO(TagDictionary.PATIENT_ID, original_dataset.GetString(TagDictionary.PATIENT_ID));
                                                sequenceItem.PutDA(TagDictionary.PATIENT_BIRTH_DATE, original_dataset.GetString(TagDictionary.PATIENT_BIRTH_DATE));
                                                sequenceItem.PutCS(TagDictionary.PATIENT_SEX, original_dataset.GetString(TagDictionary.PATIENT_SEX));
                                                sequenceItem.PutCS(TagDictionary.DIRECTORY_RECORD_TYPE, "PATIENT");



                                                sequenceItem.PutUS(TagDictionary.OFFSET_IN_DIRECTORY_RECORD, 0xFFFF);
                                                sequenceRootItems.AddItem(sequenceItem);
                                            }

                                            if (j == 0 && k == 0)
                                            {
                                                sequenceItem = new Dataset();
                                                sequenceItem.PutCS(TagDictionary.SPECIFIC_CHARACTER_SET, original_dataset.GetString(TagDictionary.SPECIFIC_CHARACTER_SET));
                                                sequenceItem.PutUL(TagDictionary.OFFSET_OF_THE_NEXT_DIRECTORY_RECORD, 0);
                                                sequenceItem.PutUL(TagDictionary.OFFSET_OF_REFERENCED_LOWER_LEVEL_DIRECTORY_OR_FILE_ID, 0);
                                                sequenceItem.PutUI(TagDictionary.STUDY_INSTANCE_UID, original_dataset.GetString(TagDictionary.STUDY_INSTANCE_UID));
                                                sequenceItem.PutSH(TagDictionary.ACCESION_NUMBER, original_dataset.GetString(TagDictionary.ACCESION_NUMBER));
                                                sequenceItem.PutLO(TagDictionary.STUDY_DESCRIPTION, original_dataset.GetString(TagDictionary.STUDY_DESCRIPTION));
                                                sequenceItem.PutSH(TagDictionary.STUDY_ID, original_dataset.GetString(TagDictionary.STUDY_ID));
                                                sequenceItem.PutDA(TagDictionary.STUDY_DATE, original_dataset.GetString(TagDictionary.STUDY_DATE));
                                                sequenceItem.PutTM(TagDictionary.STUDY_TIME, original_dataset.GetString(TagDictionary.STUDY_TIME));
                                                sequenceItem.PutCS(TagDictionary.DIRECTORY_RECORD_TYPE, "STUDY");
                                                sequenceItem.PutUS(TagDictionary.OFFSET_IN_DIRECTORY_RECORD, 0xFFFF);
                                                sequenceRootItems.AddItem(sequenceItem);
                                            }

                                            if (k == 0)
                                            {
                                                sequenceItem = new Dataset();
                                                sequenceItem.PutCS(TagDictionary.SPECIFIC_CHARACTER_SET, original_dataset.GetString(TagDictionary.SPECIFIC_CHARACTER_SET));
                                                sequenceItem.PutLO(0x00080080L, original_dataset.GetString(0x00080080L)); // institution name
                                                sequenceItem.PutST(0x00080081L, original_dataset.GetString(0x00080081L)); // institution address
                                                sequenceItem.PutPN(0x00081050L, original_dataset.GetString(0x00081050L)); // performing physician's name
                                                sequenceItem.PutUL(TagDictionary.OFFSET_OF_THE_NEXT_DIRECTORY_RECORD, 0);
                                                sequenceItem.PutUL(TagDictionary.OFFSET_OF_REFERENCED_LOWER_LEVEL_DIRECTORY_OR_FILE_ID, 0);
                                                sequenceItem.PutCS(TagDictionary.MODALITY, original_dataset.GetString(TagDictionary.MODALITY));
                                                sequenceItem.PutUI(TagDictionary.SERIES_INSTANCE_UID, original_dataset.GetString(TagDictionary.SERIES_INSTANCE_UID));
                                                sequenceItem.PutIS(TagDictionary.SERIES_NUMBER, original_dataset.GetString(TagDictionary.SERIES_NUMBER));
                                                sequenceItem.PutLO(TagDictionary.SERIES_DESCRIPTION, original_dataset.GetString(TagDictionary.SERIES_DESCRIPTION));
                                                sequenceItem.PutCS(TagDictionary.DIRECTORY_RECORD_TYPE, "SERIES");
                                                sequenceItem.PutUS(TagDictionary.OFFSET_IN_DIRECTORY_RECORD, 0xFFFF);
                                                sequenceRootItems.AddItem(sequenceItem);
                                            }

                                            sequenceItem = new Dataset();
                                            sequenceItem.PutCS(TagDictionary.SPECIFIC_CHARACTER_SET, original_dataset.GetString(TagDictionary.SPECIFIC_CHARACTER_SET));
                                            // Multi-valued attributes are copied with GetStrings
                                            // so all their values carry over.
                                            sequenceItem.PutCS(TagDictionary.IMAGE_TYPE, original_dataset.GetStrings(TagDictionary.IMAGE_TYPE));
                                            sequenceItem.PutDS(TagDictionary.IMAGE_POSITION, original_dataset.GetStrings(TagDictionary.IMAGE_POSITION));
                                            sequenceItem.PutDS(TagDictionary.IMAGE_ORIENTATION, original_dataset.GetStrings(TagDictionary.IMAGE_ORIENTATION));
                                            sequenceItem.PutUI(TagDictionary.FRAME_OF_REFERENCE_UID, original_dataset.GetString(TagDictionary.FRAME_OF_REFERENCE_UID));
                                            sequenceItem.PutDS(TagDictionary.PIXEL_SPACING, original_dataset.GetStrings(TagDictionary.PIXEL_SPACING));
                                            sequenceItem.PutCS(0x00500004L, original_dataset.GetString(0x00500004L)); // calibration image
                                            sequenceItem.PutUL(TagDictionary.OFFSET_OF_THE_NEXT_DIRECTORY_RECORD, 0);
                                            sequenceItem.PutUL(TagDictionary.OFFSET_OF_REFERENCED_LOWER_LEVEL_DIRECTORY_OR_FILE_ID, 0);
                                            sequenceItem.PutIS(TagDictionary.IMAGE_NUMBER, original_dataset.GetString(TagDictionary.IMAGE_NUMBER));
                                            sequenceItem.PutCS(TagDictionary.DIRECTORY_RECORD_TYPE, "IMAGE");
                                            sequenceItem.PutUS(TagDictionary.OFFSET_IN_DIRECTORY_RECORD, 0xFFFF);
                                            sequenceItem.PutUI(TagDictionary.REFERENCED_SOP_CLASS_UID_IN_FILE, original_dataset.GetString(Tags.SOPClassUID));
                                            sequenceItem.PutUI(TagDictionary.REFERENCED_SOP_INSTANCE_UID_IN_FILE, original_dataset.GetString(Tags.SOPInstanceUID));
                                            // The transfer syntax comes from the source file's
                                            // meta information, not from its dataset.
                                            sequenceItem.PutUI(TagDictionary.TRANSFER_SYNTAX_UID_IN_FILE, original_dataset.FileMetaInfo.TransferSyntaxUID);
                                            sequenceItem.PutUS(TagDictionary.ROWS, original_dataset.GetString(TagDictionary.ROWS));
                                            sequenceItem.PutUS(TagDictionary.COLUMNS, original_dataset.GetString(TagDictionary.COLUMNS));

                                            // Items of the source's Referenced Image Sequence are
                                            // added one by one to a new sequence in the record.
                                            if (original_dataset.Contains(TagDictionary.REFERENCED_IMAGE_SEQUENCE))
                                            {
                                                SQElement original_sequenceItem = (SQElement)original_dataset.Get(TagDictionary.REFERENCED_IMAGE_SEQUENCE);
                                                SQElement new_sequenceItem = sequenceItem.PutSQ(TagDictionary.REFERENCED_IMAGE_SEQUENCE);
                                                for (int m = 0; m < original_sequenceItem.vm(); m++) new_sequenceItem.AddItem(original_sequenceItem.GetItem(m));

                                            }
                                            // The path is relative to the folder holding FILESET
                                            // and uses folder names as they are after
                                            // StandarizeNames; LoadDicomDIR joins these values
                                            // onto its cdPath.
                                            sequenceItem.PutCS(TagDictionary.REFERENCED_FILE_ID, new string[] { "FILESET", lvl1.Name, lvlPatient[i].Name, lvlStudy[j].Name, lvlSeries[k].Name });
                                            sequenceRootItems.AddItem(sequenceItem);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            DcmObjectFactory dFactory = DcmObjectFactory.Instance;
            // These static generator settings are assigned before GetUID so the new UID uses them;
            // they stay set for any later caller of CUIDGenerator.
            CUIDGenerator.gInstitution = "1.2.826.0.1.3680043.2.403.1";
            CUIDGenerator.gMachine = "1";
            // A new instance UID is generated on each call, so two DICOMDIRs made from the same
            // files differ in it.
            string instance_UID = CUIDGenerator.GetUID(64); //64 is the standard length
            // The meta information is attached after the records and declares explicit VR little
            // endian for the DICOMDIR.
            dicomdirDataset.FileMetaInfo = dFactory.NewFileMetaInfo("1.2.840.10008.1.3.10" , instance_UID, UIDs.ExplicitVRLittleEndian);

            dicomdirDataset.PutCS(TagDictionary.FILE_SET_ID , file_setID);

            // Root offsets are placeholders here; UpdateOffsets replaces them once item positions
            // are known.
            dicomdirDataset.PutUL(TagDictionary.OFFSET_OF_THE_FIRST_DIRECTORY_RECORD_OF_THE_ROOT_DIRECTORY_ENTITY, 0);
            dicomdirDataset.PutUL(TagDictionary.OFFSET_OF_THE_LAST_DIRECTORY_RECORD_OF_THE_ROOT_DIRECTORY_ENTITY , 0);
            dicomdirDataset.PutUS(TagDictionary.PI_FILE_SET_CONSISTENCY_FLAG, 0);

            return dicomdirDataset;
        }


        /// <summary>
        /// updata the offets of a DICOMDIR dataset. Method to use after the dataset is been created.
        /// </summary>
        /// <param name="dicomDIRfile">The DICOMDIR file in the file system.</param>
        /// <returns>The dataset with the updated offsets.</returns>
        private static Dataset UpdateOffsets(string dicomDIRfile)
        {
            // Loading the written file, rather than reusing the in-memory dataset, is what
            // supplies ItemOffset for each record.
            Dataset dicomdirDataset = FFormat.LoadHeader(dicomDIRfile);

            SQElement sequenceRootItems = (SQElement)dicomdirDataset.Get(TagDictionary.DIRECTORY_RECORD_SEQUENCE);

            string offset;
            // Each entry is "offset|TYPE" and lines up with the sequence by index, for example
            // "412|STUDY".
            ArrayList list = new ArrayList();

            int sCount = sequenceRootItems.vm();

            // An empty sequence is returned unchanged, with the root offsets left at 0.
            if (sCount != 0)
            {
                for (int i = 0; i < sCount; i++)
                {
                    Dataset itemDataset = sequenceRootItems.GetItem(i);
                    list.Add(itemDataset.ItemOffset.ToString() + "|" + itemDataset.GetString(TagDictionary.DIRECTORY_RECORD_TYPE ));
                }


                // The first root record is the first item in the sequence.
                offset = ((string)list[0]).Split('|')[0];

                dicomdirDataset.PutUL(TagDictionary.OFFSET_OF_THE_FIRST_DIRECTORY_RECORD_OF_THE_ROOT_DIRECTORY_ENTITY, Convert.ToInt32(offset));


                // Searches backwards for the last PATIENT; the loop stops before index 0, so with
                // one patient nothing is found and offset keeps the value of item 0, which is that
                // patient.
                for (int i = list.Count - 1; i > 0; i--)
                {
                    if (((string)list[i]).EndsWith("|" + "PATIENT"))
                    {
                        offset = ((string)list[i]).Split('|')[0];
                        break;
                    }
                }
                dicomdirDataset.PutUL(TagDictionary.OFFSET_OF_THE_LAST_DIRECTORY_RECORD_OF_THE_ROOT_DIRECTORY_ENTITY, Convert.ToInt32(offset));

                for (int i = 0; i < sCount; i++)
                {
                    Dataset itemDataset = sequenceRootItems.GetItem(i);
                    String dataRecordType = itemDataset.GetString(TagDictionary.DIRECTORY_RECORD_TYPE );
                    int j;
                    switch (dataRecordType)
                    {
                        #region Directory field

                        // The next-PATIENT scan runs to the end of the list; the STUDY scan stops
                        // at the next PATIENT so a patient never links to another patient's study.
                        case "PATIENT":
                            j = i + 1;
                            while (j < sCount)
                            {
                                if (((string)list[j]).EndsWith("|" + "PATIENT"))
                                {
                                    offset = ((string)list[j]).Split('|')[0];
                                    itemDataset.PutUL(TagDictionary.OFFSET_OF_THE_NEXT_DIRECTORY_RECORD, Convert.ToInt32(offset));
                                    break;
                                }
                                j++;
                            }

                            for (j = i + 1; j < sCount; j++)
                            {
                                if (((string)list[j]).EndsWith("|" + "PATIENT"))
                                {
                                    break;
                                }
                                if (((string)list[j]).EndsWith("|" + "STUDY"))
                                {
                                    offset = ((string)list[j]).Split('|')[0];
                                    itemDataset.PutUL(TagDictionary.OFFSET_OF_REFERENCED_LOWER_LEVEL_DIRECTORY_OR_FILE_ID, Convert.ToInt32(offset));
                                    break;
                                }
                            }

                            break;
                        // The study's sibling scan stops at a PATIENT; its SERIES scan stops only
                        // at the next STUDY.
                        case "STUDY":
                            j = i + 1;
                            while (j < sCount)
                            {
                                if (((string)list[j]).EndsWith("|" + "PATIENT"))
                                    break;

                                if (((string)list[j]).EndsWith("|" + "STUDY"))
                                {
                                    offset = ((string)list[j]).Split('|')[0];
                                    itemDataset.PutUL(TagDictionary.OFFSET_OF_THE_NEXT_DIRECTORY_RECORD, Convert.ToInt32(offset));
                                    break;
                                }
                                j++;
                            }

                            for (j = i + 1; j < sCount; j++)
                            {
                                if (((string)list[j]).EndsWith("|" + "STUDY"))
                                    break;
                                if (((string)list[j]).EndsWith("|" + "SERIES"))
                                {
                                    offset = ((string)list[j]).Split('|')[0];
                                    itemDataset.PutUL(TagDictionary.OFFSET_OF_REFERENCED_LOWER_LEVEL_DIRECTORY_OR_FILE_ID, Convert.ToInt32(offset));
                                    break;
                                }
                            }
                            break;
                        // A series looks for siblings until the next STUDY and for its first IMAGE
                        // until the next SERIES.
                        case "SERIES":
                            j = i + 1;
                            while (j < sCount)
                            {
                                if (((string)list[j]).EndsWith("|" + "STUDY"))
                                    break;

                                if (((string)list[j]).EndsWith("|" + "SERIES"))
                                {
                                    offset = ((string)list[j]).Split('|')[0];
                                    itemDataset.PutUL(TagDictionary.OFFSET_OF_THE_NEXT_DIRECTORY_RECORD, Convert.ToInt32(offset));
                                    break;
                                }
                                j++;
                            }

                            for (j = i + 1; j < sCount; j++)
                            {
                                if (((string)list[j]).EndsWith("|" + "SERIES"))
                                    break;
                                if (((string)list[j]).EndsWith("|" + "IMAGE"))
                                {
                                    offset = ((string)list[j]).Split('|')[0];
                                    itemDataset.PutUL(TagDictionary.OFFSET_OF_REFERENCED_LOWER_LEVEL_DIRECTORY_OR_FILE_ID, Convert.ToInt32(offset));
                                    break;
                                }
                            }
                            break;
                        // Images have no lower level, so only the next offset is set, bounded by
                        // the next SERIES.
                        case "IMAGE":
                            j = i + 1;
                            while (j < sCount)
                            {
                                if (((string)list[j]).EndsWith("|" + "SERIES"))
                                    break;

                                if (((string)list[j]).EndsWith("|" + "IMAGE"))
                                {
                                    offset = ((string)list[j]).Split('|')[0];
                                    itemDataset.PutUL(TagDictionary.OFFSET_OF_THE_NEXT_DIRECTORY_RECORD, Convert.ToInt32(offset));
                                    break;
                                }
                                j++;
                            }

                            break;
                        #endregion
                        // Other record types keep the offsets already in the file.
                        default: break;
                    }
                }
            }
            // The caller has to write this dataset back; nothing here changes the file on disk.
            return dicomdirDataset;
        }
        #endregion
    }
} 
