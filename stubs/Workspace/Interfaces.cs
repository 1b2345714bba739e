// Stand-in for the workspace server's client interop (namespace GARRETRA): the interfaces and enums
// the directory code calls. The in-process stand-in server (LocalWorkspaceServer.cs) implements them; its
// language service also implements LanguageService_1_1 and ODS_1_1, its file service the newer versions.
using System;

namespace GARRETRA
{
    public interface IWorkspace
    {
        string UniqueIdentifier { get; }
        DataService DataService { get; }
        ILanguageService LanguageService { get; }
        IUtilities Utilities { get; }
        IFileService FileService { get; }
        void Close();
    }

    public interface ILanguageService
    {
        bool Async { get; }
        void Submit(string code);
        void FlushLogLines(int numLinesRequested, out Array carriageControls, out Array lineTypes, out Array logLines);
    }

    public interface LanguageService_1_1 : ILanguageService
    {
        bool FlushLogPerStep { set; }
        void Cancel();
        void Reset();
        void ResetLogLineNumbers();
    }

    public delegate void ODSFileEventHandler(string dest, string destSubType, short streamType, string path);

    public interface ODS_1_1
    {
        event ODSFileEventHandler FileOpen;
        event ODSFileEventHandler FileClose;
    }

    public interface IUtilities
    {
        IOptionService OptionService { get; }
    }

    public interface IOptionService
    {
        void GetOptions(ref Array names, out Array types, out Array isPortable, out Array isStartupOnly,
            out Array values, out Array errorIndices, out Array errorCodes, out Array errorMessages);
    }

    public interface DataService
    {
        ILibref AssignLibref(string name, string engine, string physicalName, string options);
        void DeassignLibref(string name);
        ILibref UseLibref(string name);
        void ListLibrefs(out Array names);
    }

    public interface ILibref
    {
        string Name { get; }
        bool IsReadOnly { get; }
        bool IsTemp { get; }
    }

    public enum FileServiceListFilesMode
    {
        FileServiceListFilesModeUnsorted = 0,
        FileServiceListFilesModeDirectory = 1,
        FileServiceListFilesModeMVSAllocationLevel = 2,
        FileServiceListFilesModeMVSFileLevel = 3
    }

    public enum FileServiceTypeCategory
    {
        FileServiceTypeCategoryFile = 0,
        FileServiceTypeCategoryDirectory = 1,
        FileServiceTypeCategoryMFile = 2
    }

    public interface IFileService
    {
        IFileref AssignFileref(string name, string engine, string physicalName, string options, out string assignedName);
        void DeassignFileref(string name);
        void DeleteFile(string path);
        void ListFilerefs(ref Array fieldMask, out Array names, out Array engines, out Array paths, out Array accessMethods);
        void ListFiles(string path, FileServiceListFilesMode mode, ref Array fieldMask, out string listedPath,
            out Array names, out Array typeNames, out Array typeCategories, out Array sizes, out Array modTimes, out Array engines);
        string MakeDirectory(string parentPath, string name);
        void RenameFile(string oldPath, string newPath);
    }

    public interface IFileService_1_2
    {
        void ListFiles_3(string path, int mode, ref Array fieldMask, out string listedPath,
            out Array names, out Array typeNames, out Array typeCategories, out Array sizes, out Array modTimes, out Array engines);
    }

    public interface IFileService_1_3
    {
        void ListFiles_4(string path, int mode, ref Array fieldMask, out string listedPath,
            out Array names, out Array typeNames, out Array typeCategories, out Array sizes, out Array modTimes, out Array engines);
    }

    public enum StreamOpenMode
    {
        StreamRead = 0,
        StreamOpenForRead = 0,
        StreamCreate = 1,
        StreamOpenModeCreate = 1,
        StreamOpenForInputOutput = 2
    }

    public interface IFileref
    {
        IBinaryStream OpenBinaryStream(StreamOpenMode mode);
        ITextStream OpenTextStream(StreamOpenMode mode, int bufferSize);
    }

    public interface IFileInfo
    {
        object Filesize { get; }
    }

    public interface IBinaryStream
    {
        void Read(int numBytes, out Array bytes);
        void Write(ref Array bytes);
        void Close();
    }

    public interface ITextStream
    {
        string Separator { set; }
        string Read(int numChars);
        void ReadLines(int numLines, out Array flags, out Array lines);
        void Write(string text);
        void Close();
    }

    public enum LanguageServiceLineType
    {
        LanguageServiceLineTypeNormal,
        LanguageServiceLineTypeHilighted,
        LanguageServiceLineTypeSource,
        LanguageServiceLineTypeTitle,
        LanguageServiceLineTypeByline,
        LanguageServiceLineTypeFootnote,
        LanguageServiceLineTypeError,
        LanguageServiceLineTypeWarning,
        LanguageServiceLineTypeNote,
        LanguageServiceLineTypeMessage
    }

    public enum LanguageServiceCarriageControl
    {
        LanguageServiceCarriageControlNormal,
        LanguageServiceCarriageControlNewPage,
        LanguageServiceCarriageControlOverPrint,
        LanguageServiceCarriageControlSkipLine,
        LanguageServiceCarriageControlSkipTwoLines
    }
}
