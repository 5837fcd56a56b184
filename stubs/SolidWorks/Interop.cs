// Stand-in for the SolidWorks interop assemblies (SolidWorks.Interop.sldworks / swconst / swpublished):
// SolidWorks can't be had here. Only the members that 006_CpqSolidWorksAddin calls, COM types as
// interfaces (one object is ModelDoc2 and PartDoc/AssemblyDoc/DrawingDoc at once, as the add-in's casts need).
// The objects behind them are in SwApp.cs and SwDocument.cs. Enum values are those the add-in passes.
using System;

namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}

namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocNONE = 0, swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }
    [Flags] public enum swCommandItemType_e { swMenuItem = 1, swToolbarItem = 2 }
    /// <summary>
    /// Two states only; SolidWorks' enum also has lightweight and other resolved states, which
    /// nothing in this stub returns.
    /// </summary>
    public enum swComponentSuppressionState_e { swComponentSuppressed = 0, swComponentFullyResolved = 2 }
    public enum swSuppressionError_e { swSuppressionBadComponent = 0, swSuppressionBadState = 1, swSuppressionChangeOk = 2, swSuppressionChangeFailed = 3 }
    /// <summary>
    /// Only the solid body type; SolidWorks also lists sheet and other body kinds, and GetBodies2
    /// in this stub ignores the kind anyway.
    /// </summary>
    public enum swBodyType_e { swSolidBody = 0 }
    public enum swSaveAsVersion_e { swSaveAsCurrentVersion = 0 }
    [Flags] public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1, swSaveAsOptions_Copy = 2 }
    [Flags] public enum swOpenDocOptions_e { swOpenDocOptions_Silent = 1 }
    public enum swCustomInfoType_e { swCustomInfoText = 30 }
    public enum swCustomPropertyAddOption_e { swCustomPropertyDeleteAndAdd = 1 }
    public enum swSetValueInConfiguration_e { swSetValue_InThisConfiguration = 1 }
    public enum swFeatureSuppressionAction_e { swSuppressFeature = 0, swUnSuppressFeature = 1 }
    public enum swInConfigurationOpts_e { swThisConfiguration = 1 }
    /// <summary>
    /// Seven mate kinds only; SolidWorks' enum goes on with symmetric, cam, gear and many other
    /// mates.
    /// </summary>
    public enum swMateType_e { swMateCOINCIDENT = 0, swMateCONCENTRIC = 1, swMatePERPENDICULAR = 2, swMatePARALLEL = 3, swMateTANGENT = 4, swMateDISTANCE = 5, swMateANGLE = 6 }
    public enum swMateAlign_e { swMateAlignCLOSEST = 2 }
}

namespace SolidWorks.Interop.sldworks
{
    /// <summary>A COM indexed property (obj.Prop[key], obj.Prop[key] = v), which C# can't declare.</summary>
    public sealed class SwIndexed<TKey, TValue>
    {
        private readonly Func<TKey, TValue> _get;
        private readonly Action<TKey, TValue> _set;
        public SwIndexed(Func<TKey, TValue> get, Action<TKey, TValue> set = null) { _get = get; _set = set; }
        public TValue this[TKey key]
        {
            get => _get(key);
            set { if (_set == null) throw new NotSupportedException("read-only indexed property"); _set(key, value); }
        }
    }

    public interface ISldWorks
    {
        bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie);
        CommandManager GetCommandManager(int Cookie);
        TaskpaneView CreateTaskpaneView2(string Bitmap, string ToolTip);
        ModelDoc2 IActiveDoc2 { get; }
        object ActiveDoc { get; }
        ModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings);
        void CloseDoc(string Name);
        ModelDoc2 GetOpenDocument(string DocName);
        ModelDoc2 IGetOpenDocumentByName2(string DocumentName);
    }
    /// <summary>
    /// A plain interface here, so new SldWorks() does not compile, unlike the interop assembly,
    /// where SldWorks is a COM class interface that can be created that way.
    /// </summary>
    public interface SldWorks : ISldWorks { }

    public interface ICommandManager
    {
        CommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position, bool IgnorePreviousVersion, ref int Errors);
        int RemoveCommandGroup2(int UserId, bool RuntimeOnly);
        CommandTab GetCommandTab(int DocType, string Name);
        CommandTab AddCommandTab(int DocType, string Name);
        bool RemoveCommandTab(CommandTab Tab);
    }
    public interface CommandManager : ICommandManager { }

    public interface ICommandGroup
    {
        string SmallIconList { get; set; }
        string LargeIconList { get; set; }
        string SmallMainIcon { get; set; }
        string LargeMainIcon { get; set; }
        object IconList { get; set; }
        object MainIconList { get; set; }
        bool HasToolbar { get; set; }
        bool HasMenu { get; set; }
        int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption);
        bool Activate();
        int get_CommandID(int UserID);
    }
    public interface CommandGroup : ICommandGroup { }

    public interface ICommandTab
    {
        string Name { get; set; }
        bool Visible { get; set; }
        CommandTabBox AddCommandTabBox();
    }
    public interface CommandTab : ICommandTab { }

    public interface ICommandTabBox { bool AddCommands(object CommandIDs, object TextType); }
    public interface CommandTabBox : ICommandTabBox { }

    public interface ITaskpaneView
    {
        bool DisplayWindowFromHandlex64(long Handle);
        bool ShowView();
        bool DeleteView();
    }
    public interface TaskpaneView : ITaskpaneView { }

    public interface IModelDoc2
    {
        string GetPathName();
        string GetTitle();
        int GetType();
        ModelDocExtension Extension { get; }
        ConfigurationManager ConfigurationManager { get; }
        FeatureManager FeatureManager { get; }
        object Parameter(string Name);
        Dimension IParameter(string Name);
        EquationMgr GetEquationMgr();
        object GetConfigurationNames();
        bool ShowConfiguration2(string ConfigurationName);
        object AddConfiguration3(string Name, string Comment, string AlternateName, int Options);
        bool ForceRebuild3(bool TopOnly);
        bool Save3(int Options, ref int Errors, ref int Warnings);
        object FirstFeature();
        void ClearSelection2(bool All);
        void InsertLibraryFeature(string LibFeatPartNameIn);
    }
    public interface ModelDoc2 : IModelDoc2 { }

    public interface IModelDocExtension
    {
        bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings);
        SwIndexed<string, CustomPropertyManager> CustomPropertyManager { get; }
        CustomPropertyManager get_CustomPropertyManager(string Configuration);
        bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, Callout Callout, int SelectOption);
    }
    public interface ModelDocExtension : IModelDocExtension { }
    public interface Callout { }

    public interface IPartDoc
    {
        object GetTessTriangles(bool NoConversion);
        object GetTessNorms();
        object GetBodies2(int BodyType, bool BVisibleOnly);
        object FeatureByName(string Name);
    }
    public interface PartDoc : IPartDoc { }

    public interface IAssemblyDoc
    {
        object GetComponents(bool ToplevelOnly);
        object FeatureByName(string Name);
        Component2 AddComponent5(string CompName, int ConfigOption, string NewConfigName, bool UseConfigForPartReferences, string ExistingConfigName, double X, double Y, double Z);
        Mate2 AddMate3(int MateTypeFromEnum, int AlignFromEnum, bool Flip, double Distance, double DistanceAbsUpperLimit, double DistanceAbsLowerLimit, double GearRatioNumerator, double GearRatioDenominator, double Angle, double AngleAbsUpperLimit, double AngleAbsLowerLimit, bool ForPositioningOnly, out int ErrorStatus);
        bool ReplaceComponents2(string FileName, string ConfigName, bool ReplaceAllInstance, int UseConfigChoice, bool ReAttachMates);
    }
    public interface AssemblyDoc : IAssemblyDoc { }
    public interface Mate2 { }

    public interface IDrawingDoc
    {
        object GetSheetNames();
        object GetViews();
        object FeatureByName(string Name);
        bool ActivateView(string ViewName);
        int AutoDimension(int EntitiesToDimension, int HorizontalScheme, int HorizontalPlacement, int VerticalScheme, int VerticalPlacement);
        AutoBalloonOptions CreateAutoBalloonOptions();
        object AutoBalloon5(AutoBalloonOptions BalloonOptions);
        Sheet IGetCurrentSheet();
    }
    public interface DrawingDoc : IDrawingDoc { }
    public interface AutoBalloonOptions { }

    public interface ISheet { object GetViews(); }
    public interface Sheet : ISheet { }

    public interface IView
    {
        string Name { get; set; }
        string GetName2();
        double ScaleDecimal { get; set; }
        int UseSheetScale { get; set; }
    }
    public interface View : IView { }

    public interface IComponent2
    {
        string Name2 { get; set; }
        object GetTessTriangles(bool NoConversion);
        object GetTessNorms();
        int GetSuppression();
        int SetSuppression2(int State);
        int Visible { get; set; }
        MathTransform GetTotalTransform(bool BRelativeToRoot);
        MathTransform Transform2 { get; set; }
        object GetModelDoc2();
        object GetModelDoc();
        string GetPathName();
        object GetChildren();
        SwIndexed<string, CustomPropertyManager> CustomPropertyManager { get; }
    }
    public interface Component2 : IComponent2 { }

    public interface IMathTransform { object ArrayData { get; set; } }
    public interface MathTransform : IMathTransform { }

    public interface IBody2 { object GetFirstFace(); }
    public interface Body2 : IBody2 { }

    public interface IFace2
    {
        object GetTessTriangles(bool NoConversion);
        object GetTessNorms();
        object GetNextFace();
    }
    public interface Face2 : IFace2 { }

    public interface IFeature
    {
        string Name { get; set; }
        string GetTypeName();
        string GetTypeName2();
        object GetNextFeature();
        object GetFirstDisplayDimension();
        object GetNextDisplayDimension(object DispDim);
        bool SetSuppression2(int SuppressState, int Config_opt, object Config_names);
    }
    public interface Feature : IFeature { }

    public interface IDisplayDimension
    {
        Dimension GetDimension2(int Index);
        Dimension GetDimension();
    }
    public interface DisplayDimension : IDisplayDimension { }

    public interface IDimension
    {
        string FullName { get; }
        string Name { get; set; }
        double SystemValue { get; set; }
        double GetUserValueIn(object Doc);
        int SetUserValueIn2(object Doc, double NewValue, int WhichConfigurations);
    }
    public interface Dimension : IDimension { }

    public interface IEquationMgr
    {
        int GetCount();
        SwIndexed<int, string> Equation { get; }
    }
    public interface EquationMgr : IEquationMgr { }

    public interface ICustomPropertyManager
    {
        int Set(string FieldName, string FieldValue);
        int Add3(string FieldName, int FieldType, string FieldValue, int OverwriteExisting);
        int GetAll(ref object PropNames, ref object PropTypes, ref object PropValues);
        int GetAll2(ref object PropNames, ref object PropTypes, ref object PropValues, ref object Resolved);
    }
    public interface CustomPropertyManager : ICustomPropertyManager { }

    public interface IConfiguration { string Name { get; set; } }
    public interface Configuration : IConfiguration { }

    public interface IConfigurationManager
    {
        Configuration ActiveConfiguration { get; }
        Configuration AddConfiguration2(string Name, string Comment, string AlternateName, int Options, string ParentConfigName, string Description, bool Rebuild);
    }
    public interface ConfigurationManager : IConfigurationManager { }

    /// <summary>Reached by reflection only (GetMethod("InsertLibraryFeature")).</summary>
    public interface IFeatureManager { }
    /// <summary>
    /// Empty in this stub, unlike SolidWorks' FeatureManager with its many feature-creation
    /// methods; the document object itself implements it.
    /// </summary>
    public interface FeatureManager : IFeatureManager { }
}
