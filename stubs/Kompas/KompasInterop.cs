// Stand-in for the KOMPAS-3D interop assemblies (KompasAPI7, Kompas6API5, Kompas6Constants,
// Kompas6Constants3D, KompasLibrary): only the members 004_CpqKompasAddin calls, COM types as interfaces.
// KOMPAS-3D itself can't be had here; KompasStandIn.cs implements these over a small document model.
using System;

namespace Kompas6Constants
{
    public enum DocumentTypeEnum
    {
        ksDocumentUnknown = 0, ksDocumentDrawing = 1, ksDocumentFragment = 2, ksDocumentSpecification = 3,
        ksDocumentPart = 4, ksDocumentAssembly = 5, ksDocumentTextual = 6, ksDocumentTechnologyAssembly = 7,
    }
    public enum DocumentCloseOptions { kdDoNotSaveChanges = 0, kdSaveChanges = 1, kdPromptSaveChanges = 2 }
    /// <summary>
    /// Each of these enums declares only the member or members that are used here, whereas the
    /// KOMPAS enums list many more; any other value has no name in this stub.
    /// </summary>
    public enum ksTreeTypeEnum { ksTreeAll = 0 }
    public enum ksVariantMarkingTypeEnum { ksVariantMarkingFull = 0 }
    public enum KompasAPIObjectTypeEnum { ksObjectAdditionConvertParameters = 1 }
    public enum ksKOMPASConverterEnum { ksConverterStl = 6 }
}

namespace Kompas6Constants3D
{
    public enum ksStepTypeEnum { ksSpecifiedSagAndAngle = 3 }
}

namespace Kompas6API5
{
    public interface KompasObject
    {
        object ksGetApplication7();
        object TransferInterface(object obj, int type, int objType);
        object ActiveDocument3D();
        int ksGetHWindow();
    }
    public interface ksDocument3D
    {
        object AdditionFormatParam();
        bool SaveAsToAdditionFormat(string fileName, object par);
    }
    public interface ksAdditionFormatParam
    {
        bool Init();
        short format { get; set; }
        bool formatBinary { get; set; }
        short stepType { get; set; }
        double step { get; set; }
        double angle { get; set; }
    }
}

namespace KompasLibrary
{
    public enum ksKompasLibraryFunctionEnum { }

    public interface IKompasLibraryMenu
    {
        bool AddMenuCommand(int Command, string Name);
        bool AddSeparator();
    }

    /// <summary>Implemented by a library; KOMPAS calls these members.</summary>
    public interface IKompasLibrary
    {
        int Version { get; }
        string LibraryName { get; }
        string DisplayLibraryName { get; }
        string LibraryHelpFile { get; }
        int ProtectNumber { get; }
        bool IsOnApplication7 { get; }
        bool get_IsFunctionEnable(ksKompasLibraryFunctionEnum FunctionID);
        bool InitLibrary(object ApplicationInterface);
        bool BeginUnloadLibrary();
        bool FillLibraryMenu(IKompasLibraryMenu Menu);
        bool GetLibraryCommandState(int Command, out bool Enable, out int Checked);
        string GetDisableReason(int Command);
        int RunLibraryCommand(int Command, int DemoMode);
        bool FillContextPanel(object ContextPanel);
        bool ContextPanelStyleComboChanged(string StyleComboID, int styleType, int newValue);
        object GetKompasConverter();
        bool CreateMacroFromSample(int MacroReference);
    }
}

namespace KompasAPI7
{
    using Kompas6Constants;

    public interface IApplication
    {
        IKompasDocument ActiveDocument { get; }
        IDocuments Documents { get; }
    }
    public interface IDocuments
    {
        IKompasDocument Open(string PathName, bool Visible = false, bool ReadOnly = false);
    }
    public interface IKompasDocument
    {
        string PathName { get; }
        DocumentTypeEnum DocumentType { get; }
        bool Active { get; }
        bool Changed { get; }
        bool Save();
        bool Close(DocumentCloseOptions Mode);
    }
    public interface IKompasDocument1 { object GetInterface(KompasAPIObjectTypeEnum ObjType); }
    public interface IKompasDocument3D : IKompasDocument
    {
        IPart7 TopPart { get; }
        bool RebuildDocument();
    }
    public interface IKompasDocument3D1
    {
        bool ConvertToAdditionFormat(string FileName, object AdditionConvertParameters);
    }
    public interface AdditionConvertParameters
    {
        ksKOMPASConverterEnum Format { get; set; }
        bool FormatBinary { get; set; }
        Kompas6Constants3D.ksStepTypeEnum StepType { get; set; }
        double Step { get; set; }
        double Angle { get; set; }
    }
    public interface IModelObject { string Name { get; } }
    public interface IPart7
    {
        IParts7 Parts { get; }
        string FileName { get; }
        bool Detail { get; }
    }
    public interface IParts7
    {
        int Count { get; }
        IPart7 get_Part(object Index);
    }
    public interface IFeature7
    {
        string Name { get; }
        bool Excluded { get; set; }
        object get_Variables(bool External, bool InSource);
        object get_SubFeatures(ksTreeTypeEnum TreeType, bool Through, bool Source);
    }
    public interface IVariable7
    {
        string Name { get; }
        double Value { get; set; }
        string Expression { get; set; }
        bool ReadOnly { get; }
        bool Information { get; }
    }
    public interface IEmbodimentsManager
    {
        int EmbodimentCount { get; }
        string GetEmbodimentMarking(int Index, ksVariantMarkingTypeEnum MarkingType, bool WithName);
        bool SetCurrentEmbodiment(int Index);
    }
    public interface IPropertyMng { object GetProperties(object Document); }
    public interface IProperty { string Name { get; } }
    public interface _Property : IProperty { }
    public interface IPropertyKeeper
    {
        bool GetPropertyValue(_Property ClassProperty, ref object Value, bool Source, ref bool FromSource);
        bool SetPropertyValue(_Property ClassProperty, object Value, bool Source);
    }
}
