/*
 * Gives the rest of the program typed handles into the host application's assemblies and native
 * modules. Static readonly fields resolve types, properties, methods, fields, enum values and
 * native class pointers by name through Util. A few wrappers combine these handles into calls:
 * creating a database client, running SQL with parameter arrays, and building a meds environment
 * for the drug interaction manager. Field initializers run in textual order, so each handle may
 * use only handles declared above it in this file. If any lookup throws during initialization, the
 * type initializer fails and every member of this class becomes unusable for the rest of the
 * process.
 */
using HarmonyLib;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Collections;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

namespace NextGenOperations
{
    internal static partial class NextGenApi
    {
        /// <summary>
        /// Exposes the context held by AppSynchronizationContextRetriever. The static constructor
        /// below has already forced that type's initializer to run.
        /// </summary>
        public static SynchronizationContext AppSynchronizationContext
        {
            get
            {
                return AppSynchronizationContextRetriever.Context;
            }
        }

        /// <summary>
        /// Declaring an explicit static constructor removes beforefieldinit. All field lookups
        /// therefore run exactly when this class is first touched, and not at a time the runtime
        /// chooses.
        /// </summary>
        static NextGenApi()
        {
            // Forces the retriever's type initializer to run now, together with this class's
            // initialization, instead of waiting for the first read of AppSynchronizationContext.
            RuntimeHelpers.RunClassConstructor(typeof(AppSynchronizationContextRetriever).TypeHandle);
        }

        #region CurrentEnv

        public static readonly Type _CurrentEnv = Util.CheckedGetType("NextGen.EMR.Cache.CurrentEnv, NextGen.EMR.Cache");
        public static readonly PropertyInfo _CurrentEnv_user_id = Util.CheckedGetProperty(_CurrentEnv, "user_id");
        public static string GetCurrentEnvUserId()
        {
            // Called with only a PropertyInfo and no instance, so user_id is read as a static
            // property.
            var userId = Util.GetValue<string>(_CurrentEnv_user_id);
            // Normalizes the id through int parsing, which accepts only integer text with
            // surrounding whitespace. For example, " 42" becomes "42", "007" becomes "7", and
            // null, "" or "abc" all become "0".
            if (!int.TryParse(userId, out int userIdInt)) return "0";
            return userIdInt.ToString();
        }

        /// <summary>
        /// The two string parameter types select this exact overload by signature.
        /// </summary>
        public static readonly MethodInfo _CurrentEnv_GetServiceItemLibId = Util.CheckedGetMethod(_CurrentEnv, "GetServiceItemLibId", typeof(string), typeof(string));

        #endregion

        #region ServerDateTime

        public static readonly Type _ServerDateTime = Util.CheckedGetType("NextGen.Data.ServerDateTime, NextGen.Data");
        public static readonly PropertyInfo _ServerDateTime_ServerTime = Util.CheckedGetProperty(_ServerDateTime, "ServerTime");
        public static readonly PropertyInfo _ServerDateTime_ReferenceId = Util.CheckedGetProperty(_ServerDateTime, "ReferenceId");

        #endregion

        #region DbConnectionInfo

        public static readonly Type _DBConnectionInfo = Util.CheckedGetType("NextGen.Data.DBConnectionInfo, NextGen.Data");
        public static readonly MethodInfo _DBConnectionInfo_CreateInstance = Util.CheckedGetMethod(_DBConnectionInfo, "CreateInstance");
        /// <summary>
        /// The client type is taken from CreateInstance's declared return type. The property and
        /// method handles below are therefore resolved on that declared type, and this line depends
        /// on the field above already being set.
        /// </summary>
        public static readonly Type _IDatabaseClient = _DBConnectionInfo_CreateInstance.ReturnType;
        public static readonly PropertyInfo _IDatabaseClient_ConnectionString = Util.CheckedGetProperty(_IDatabaseClient, "ConnectionString");
        public static readonly PropertyInfo _IDatabaseClient_DataSourceName = Util.CheckedGetProperty(_IDatabaseClient, "DataSourceName");
        public static readonly PropertyInfo _IDatabaseClient_NGUserName = Util.CheckedGetProperty(_IDatabaseClient, "NGUserName");
        public static readonly PropertyInfo _IDatabaseClient_NGPassword = Util.CheckedGetProperty(_IDatabaseClient, "NGPassword");
        public static readonly MethodInfo _IDatabaseClient_ExecuteNonQuery = Util.CheckedGetMethod(_IDatabaseClient, "ExecuteNonQuery");
        public static readonly MethodInfo _IDatabaseClient_ExecuteScalar = Util.CheckedGetMethod(_IDatabaseClient, "ExecuteScalar");
        /// <summary>
        /// Creates a new connection-info object and asks it for a client, cast to IDisposable. The
        /// caller owns the client and must dispose it.
        /// </summary>
        public static IDisposable CreateDatabaseClient()
        {
            var dbConnectionInfo = Util.New(_DBConnectionInfo);
            return Util.Call<IDisposable>(dbConnectionInfo, _DBConnectionInfo_CreateInstance);
        }
        public static string RetrieveDbConnectionString()
        {
            // Uses a short-lived client only to read its connection string, and disposes it before
            // returning.
            using (var databaseClient = CreateDatabaseClient())
            {
                return Util.GetValue<string>(databaseClient, _IDatabaseClient_ConnectionString);
            }
        }

        #endregion

        #region SmartDataReader

        public static readonly Type _SmartParam = Util.CheckedGetType("NextGen.Data.SmartParam, NextGen.Data");
        public static readonly Type _SmartDataReader = Util.CheckedGetType("NextGen.Data.SmartDataReader, NextGen.Data");
        /// <summary>
        /// Constructor arguments go in the order SQL, client, parameters. The caller owns the
        /// returned reader, and the client passed in must stay alive while the reader is used.
        /// </summary>
        public static IDisposable NewSmartDataReader(object databaseClient, string sqlStatement, params object[] smartParams)
        {
            return Util.New<IDisposable>(_SmartDataReader,
                sqlStatement,
                databaseClient,
                new ArrayList(smartParams).ToArray(_SmartParam)
            );
        }
        public static int DbExecuteNonQuery(string statement, params object[] smartParams)
        {
            // Each call opens its own client and disposes it after the statement runs, so no
            // connection or transaction is shared between calls.
            using (var databaseClient = CreateDatabaseClient())
            {
                // The host's ExecuteNonQuery result is returned as an int, built with the same
                // typed parameter array as NewSmartDataReader.
                return Util.Call<int>(databaseClient, _IDatabaseClient_ExecuteNonQuery,
                    statement,
                    new ArrayList(smartParams).ToArray(_SmartParam)
                );
            }
        }
        public static decimal DbExecuteScalar(string statement, params object[] smartParams)
        {
            using (var databaseClient = CreateDatabaseClient())
            {
                // The scalar result is requested as a decimal, so callers get a numeric value
                // whatever the SQL selects.
                return Util.Call<decimal>(databaseClient, _IDatabaseClient_ExecuteScalar,
                    statement,
                    new ArrayList(smartParams).ToArray(_SmartParam)
                );
            }
        }

        #endregion

        #region Diagnosis

        public static readonly Type _DiagnosisData = Util.CheckedGetType("NextGen.EMR.Data.Diagnosis.DiagnosisData, NextGen.EMR.Data");

        public static readonly Type _DiagnosisDataAccess = Util.CheckedGetType("NextGen.EMR.Data.Diagnosis.DiagnosisDataAccess, NextGen.EMR.Data");
        public static readonly MethodInfo _DiagnosisDataAccess_GetNgHccId = Util.CheckedGetMethod(_DiagnosisDataAccess, "GetNgHccId");
        public static readonly MethodInfo _DiagnosisDataAccess_GetNgRxHccId = Util.CheckedGetMethod(_DiagnosisDataAccess, "GetNgRxHccId");
        public static readonly MethodInfo _DiagnosisDataAccess_AddDiagnosis = Util.CheckedGetMethod(_DiagnosisDataAccess, "AddDiagnosis");
        public static readonly MethodInfo _DiagnosisDataAccess_DeletePatientDiagnosis = Util.CheckedGetMethod(_DiagnosisDataAccess, "DeletePatientDiagnosis");
        public static readonly MethodInfo _DiagnosisDataAccess_UpdatePatientDiagnosis = Util.CheckedGetMethod(_DiagnosisDataAccess, "UpdatePatientDiagnosis");

        public static readonly Type _EncounterDbHelper = Util.CheckedGetType("NextGen.EMR.Data.EncounterDbHelper, NextGen.EMR.Data");
        public static readonly MethodInfo _EncounterDbHelper_GetEncounterBasicInfo = Util.CheckedGetMethod(_EncounterDbHelper, "GetEncounterBasicInfo");

        public static readonly Type _DiagnosisDbHelper = Util.CheckedGetType("NextGen.EMR.Data.Diagnosis.DiagnosisDbHelper, NextGen.EMR.Data");
        public static readonly MethodInfo _DiagnosisDbHelper_GetPatientDiagnosisDetail = Util.CheckedGetMethod(_DiagnosisDbHelper, "GetPatientDiagnosisDetail");
        public static readonly MethodInfo _DiagnosisDbHelper_GetEncounterPatientDiagnoses = Util.CheckedGetMethod(_DiagnosisDbHelper, "GetEncounterPatientDiagnoses");

        #endregion

        #region DRUG

        #region DrugInteractionManager
        public static readonly Type _DrugInteractionProblem = Util.CheckedGetType("NextGen.EMR.Data.Medication.DrugInteraction.DrugInteractionProblem, NextGen.EMR.Data");

        /// <summary>
        /// Plain Type.GetType is used here instead of a checked lookup. A missing type yields null,
        /// and CreateMedsEnvironment handles that case.
        /// </summary>
        public static readonly Type _MedsEnvironment = Type.GetType("NextGen.EMR.Contracts.MedsEnvironment, NextGen.EMR.Contracts");

        public static readonly Type _DrugInteractionManager = Util.CheckedGetType("NextGen.EMR.BusinessLogic.DrugInteraction.DrugInteractionManager, NextGen.EMR.BusinessLogic");
        public static readonly MethodInfo _DrugInteractionManager_PerformContraindicationsCheckForNewDiagnosis = Util.CheckedGetMethod(_DrugInteractionManager, "PerformContraindicationsCheckForNewDiagnosis");

        public static object CreateMedsEnvironment(string enterpriseId, string practiceId, string personId, string userId, string providerId)
        {
            // When the contracts type is absent, an ExpandoObject carries the same five values.
            // Either way the assignments below go through the dynamic runtime binder, so the real
            // type must have writable properties with these names.
            dynamic medsEnvironment = _MedsEnvironment != null ? Util.New(_MedsEnvironment) : new ExpandoObject();

            medsEnvironment.EnterpriseId = enterpriseId;
            medsEnvironment.PracticeId = practiceId;
            medsEnvironment.PersonId = personId;
            medsEnvironment.ProviderId = providerId;
            medsEnvironment.UserId = userId;

            return medsEnvironment;
        }

        public static object CreateDrugInteractionManager(string enterpriseId, string practiceId, string personId, string userId, string providerId)
        {
            var medsEnvironment = CreateMedsEnvironment(enterpriseId, practiceId, personId, userId, providerId);
            
            // The meds environment becomes the only constructor argument of the manager. Each call
            // builds a new environment and a new manager.
            return Util.New(_DrugInteractionManager, medsEnvironment);
        }
        #endregion

        #region DrugInteractionForm
        public static readonly Type _DrugInteractionHelper = Util.CheckedGetType("NextGen.EMR.Dialogs.DrugInteraction.DrugInteractionHelper, NextGen.EMR.Dialogs.DrugInteraction");
        public static readonly MethodInfo _DrugInteractionHelper_DisplayDURForm = Util.CheckedGetMethod(_DrugInteractionHelper, "DisplayDURForm");
        #endregion
        #endregion

        #region Capture Screenshot
        public static readonly Type _DocumentExport = Util.CheckedGetType("NextGen.EMR.Controls.Documents.DocumentExport, NextGen.EMR.Controls");
        /// <summary>
        /// The export format enum is nested in DocumentExport, so it is resolved from that type and
        /// then used to pick the Export overload.
        /// </summary>
        public static readonly Type _DocumentExport_enumExportFileFormat = Util.CheckedGetNestedType(_DocumentExport, "enumExportFileFormat");
        /// <summary>
        /// Export is chosen by its full signature of two strings plus the format enum.
        /// </summary>
        public static readonly MethodInfo _DocumentExport_Export = Util.CheckedGetMethod(_DocumentExport, "Export", typeof(string), typeof(string), _DocumentExport_enumExportFileFormat);
        #endregion

        #region GetDiagnosisCodeLibId
        public static readonly Type _PracticeDao = Util.CheckedGetType("NextGen.Hie.Discrete.Dao.PracticeDao, NextGen.Hie.Discrete");
        public static readonly MethodInfo _PracticeDao_GetDiagnosisCodeLibId = Util.CheckedGetMethod(_PracticeDao, "GetDiagnosisCodeLibId");

        public static readonly Type _ProblemDao = Util.CheckedGetType("NextGen.Hie.Discrete.Dao.ProblemDao, NextGen.Hie.Discrete");
        public static readonly MethodInfo _ProblemDao_GetNumOfPickListDiagnoses = Util.CheckedGetMethod(_ProblemDao, "GetNumOfPickListDiagnoses");

        public static readonly Type _IcdType = Util.CheckedGetType("NextGen.Hie.Discrete.Model.IcdType, NextGen.Hie.Discrete.Model");
        /// <summary>
        /// Holds the boxed ICD10 member of the enum, ready to pass as an argument through
        /// reflection.
        /// </summary>
        public static readonly object _IcdType_ICD10 = Util.CheckedGetEnumValue(_IcdType, "ICD10");
        #endregion

        #region TREE_ITEM_DATA
        public static readonly Type _TREE_ITEM_DATA = Util.CheckedGetType("NextGen.Util.TREE_ITEM_DATA, NextGen.Util");
        /// <summary>
        /// Unmanaged byte size of the struct, computed once, for reading or copying it through
        /// native memory.
        /// </summary>
        public static readonly int _TREE_ITEM_DATA_size = Marshal.SizeOf(_TREE_ITEM_DATA);
        public static readonly FieldInfo _TREE_ITEM_DATA_item_desc = Util.CheckedGetField(_TREE_ITEM_DATA, "item_desc");
        public static readonly FieldInfo _TREE_ITEM_DATA_enc_id = Util.CheckedGetField(_TREE_ITEM_DATA, "enc_id");
        public static readonly FieldInfo _TREE_ITEM_DATA_parent_enc_id = Util.CheckedGetField(_TREE_ITEM_DATA, "parent_enc_id");
        public static readonly FieldInfo _TREE_ITEM_DATA_lock_ind = Util.CheckedGetField(_TREE_ITEM_DATA, "lock_ind");
        #endregion
        #region CPTCode

        public static readonly Type _EhrFinancialTransactionManager = Util.CheckedGetType("NextGen.Manager.EHR.FinancialTransaction.EhrFinancialTransactionManager, NextGen.Manager.EHR.FinancialTransaction");
        /// <summary>
        /// The last parameter is a bool passed by reference. MakeByRefType is needed for the
        /// signature to match, and callers must read that slot back from the argument array after
        /// the call.
        /// </summary>
        public static readonly MethodInfo _EhrFinancialTransactionManager_GetFirstServiceItemDataByCPT4CodeWith = Util.CheckedGetMethod(_EhrFinancialTransactionManager, "GetFirstServiceItemDataByCPT4CodeWith", typeof(string), typeof(Guid), typeof(Guid), typeof(string), typeof(DateTime), typeof(Guid), typeof(Guid), typeof(string), typeof(bool).MakeByRefType());
        #endregion
        #region Epm

        public static readonly Type _NGEPMCBizModel = Util.CheckedGetType("NextGen.Epm.Components.BusinessModel.NGEPMCBizModel, NextGen.Epm.Components.BusinessModel");
        /// <summary>
        /// Only the type of the SourceApp property is kept, so callers can build values of that
        /// type without naming it.
        /// </summary>
        public static readonly Type _NGEPMCBizModel_SourceAppType = Util.CheckedGetProperty(_NGEPMCBizModel, "SourceApp").PropertyType;
        public static readonly Type _NGEPMCBizModel_ActionModes = Util.CheckedGetNestedType(_NGEPMCBizModel, "ActionModes");

        public static readonly Type _NGEPMCPatProc = Util.CheckedGetType("NextGen.Epm.Components.BusinessModel.NGEPMCPatProc, NextGen.Epm.Components.BusinessModel");
        #endregion

        #region EnterpriseChart
        /// <summary>
        /// Only the module of a type in this assembly is kept. It serves as the scope for searching
        /// native-backed methods by their qualified names.
        /// </summary>
        public static readonly Module _NextGenEMR = Util.CheckedGetType("CObject, NextGenEMR").Module;
        /// <summary>
        /// All methods are fetched once, and every lookup below searches this array instead of
        /// querying the module again.
        /// </summary>
        public static readonly MethodInfo[] _NextGenEMR_methods = Util.GetAllMethods(_NextGenEMR);

        /// <summary>
        /// GetThisClass is invoked with no instance and no arguments. Its result is unboxed into a
        /// native pointer that identifies the frame class at runtime.
        /// </summary>
        public static readonly IntPtr _RUNTIME_CLASS_CMainFrame = Util.UnboxIntPtr(Util.Call(Util.CheckedGetMethod(_NextGenEMR_methods, "CMainFrame.GetThisClass")));
        public static readonly MethodInfo _CMainFrame_OnHasEnterpriseChart = Util.CheckedGetMethod(_NextGenEMR_methods, "CMainFrame.OnHasEnterpriseChart");

        public static readonly MethodInfo _CMainFrame_GetCurrentTreeData = Util.CheckedGetMethod(_NextGenEMR_methods, "CMainFrame.GetCurrentTreeData");
        #endregion

        #region NGEMRRunTempl
        public static readonly Module _NGEMRRunTempl = Util.CheckedGetType("CObject, NGEMRRunTempl").Module;
        public static readonly MethodInfo[] _NGEMRRunTempl_methods = Util.GetAllMethods(_NGEMRRunTempl);
        public static readonly FieldInfo[] _NGEMRRunTempl_fields = Util.GetAllFields(_NGEMRRunTempl);
        /// <summary>
        /// Probes whether the template classes live under a namespace. Every lookup below adds this
        /// prefix, so it must stay declared before them. The prefix is "NextGen." when the probe
        /// type exists and empty otherwise.
        /// </summary>
        public static readonly string _NGEMRRunTempl_namespace = Type.GetType("NextGen.CTemplateView, NGEMRRunTempl") != null ? "NextGen." : "";

        public static readonly MethodInfo _CSimpleStringT_GetBuffer = Util.CheckedGetMethod(_NGEMRRunTempl_methods, "ATL.CSimpleStringT<char,1>.GetBuffer");
        /// <summary>
        /// Commas inside the type name are escaped because an unescaped comma in an
        /// assembly-qualified name would start the assembly part. The method lookup below uses the
        /// same name without escapes because it is not parsed as a type name.
        /// </summary>
        public static readonly Type _CStringT = Util.CheckedGetType(@"ATL.CStringT<char\,StrTraitMFC_DLL<char\,ATL::ChTraitsCRT<char> > >, NGEMRRunTempl");
        /// <summary>
        /// The constructor is selected by its native signature: a pointer to the string object
        /// being built, and a byte pointer to the source characters.
        /// </summary>
        public static readonly MethodInfo _CStringT_ctor = Util.CheckedGetMethod(_NGEMRRunTempl, @"ATL.CStringT<char,StrTraitMFC_DLL<char,ATL::ChTraitsCRT<char> > >.{ctor}", _CStringT.MakePointerType(), typeof(byte).MakePointerType());

        /// <summary>
        /// The vtable symbol is chosen to match the namespace probe. The same pattern repeats on
        /// the next line.
        /// </summary>
        public static readonly IntPtr _VTABLE_CPickListDlg = Util.GetStaticFieldAddressOnce(Util.CheckedGetField(_NGEMRRunTempl_fields, _NGEMRRunTempl_namespace != "" ? "??_7CPickListDlg@NextGen@@6B@" : "??_7CPickListDlg@@6B@"));
        public static readonly IntPtr _VTABLE_CDBPickList = Util.GetStaticFieldAddressOnce(Util.CheckedGetField(_NGEMRRunTempl_fields, _NGEMRRunTempl_namespace != "" ? "??_7CDBPickList@NextGen@@6B@" : "??_7CDBPickList@@6B@"));

        /// <summary>
        /// These runtime-class pointers follow the same GetThisClass pattern as the frame class
        /// above. Each name is prefixed with the probed namespace.
        /// </summary>
        public static readonly IntPtr _RUNTIME_CLASS_CTemplateFrame = Util.UnboxIntPtr(Util.Call(Util.CheckedGetMethod(_NGEMRRunTempl_methods, _NGEMRRunTempl_namespace + @"CTemplateFrame.GetThisClass")));
        public static readonly IntPtr _RUNTIME_CLASS_CTemplModalFrame = Util.UnboxIntPtr(Util.Call(Util.CheckedGetMethod(_NGEMRRunTempl_methods, _NGEMRRunTempl_namespace + @"CTemplModalFrame.GetThisClass")));

        public static readonly IntPtr _RUNTIME_CLASS_CTemplateView = Util.UnboxIntPtr(Util.Call(Util.CheckedGetMethod(_NGEMRRunTempl_methods, _NGEMRRunTempl_namespace + @"CTemplateView.GetThisClass")));
        /// <summary>
        /// The view and the popup view each have their own GetTreeItemData. Callers must pick the
        /// handle that matches the actual view class.
        /// </summary>
        public static readonly MethodInfo _CTemplateView_GetTreeItemData = Util.CheckedGetMethod(_NGEMRRunTempl_methods, _NGEMRRunTempl_namespace + @"CTemplateView.GetTreeItemData");

        public static readonly IntPtr _RUNTIME_CLASS_CTemplatePopupView = Util.UnboxIntPtr(Util.Call(Util.CheckedGetMethod(_NGEMRRunTempl_methods, _NGEMRRunTempl_namespace + @"CTemplatePopupView.GetThisClass")));
        public static readonly MethodInfo _CTemplatePopupView_GetTreeItemData = Util.CheckedGetMethod(_NGEMRRunTempl_methods, _NGEMRRunTempl_namespace + @"CTemplatePopupView.GetTreeItemData");

        public static readonly MethodInfo _CTemplateDoc_FindFieldByName = Util.CheckedGetMethod(_NGEMRRunTempl_methods, _NGEMRRunTempl_namespace + @"CTemplateDoc.FindFieldByName");
        public static readonly MethodInfo _CTemplateDoc_GetFieldValue = Util.CheckedGetMethod(_NGEMRRunTempl_methods, _NGEMRRunTempl_namespace + @"CTemplateDoc.GetFieldValue");
        public static readonly MethodInfo _CTemplateDoc_AssignFieldValue = Util.CheckedGetMethod(_NGEMRRunTempl_methods, _NGEMRRunTempl_namespace + @"CTemplateDoc.AssignFieldValue");

        public static readonly MethodInfo _CTemplateField_FireEvent = Util.CheckedGetMethod(_NGEMRRunTempl_methods, _NGEMRRunTempl_namespace + @"CTemplateField.FireEvent");

        public static readonly IntPtr _RUNTIME_CLASS_CEditField = Util.UnboxIntPtr(Util.Call(Util.CheckedGetMethod(_NGEMRRunTempl_methods, _NGEMRRunTempl_namespace + @"CEditField.GetThisClass")));
        public static readonly IntPtr _RUNTIME_CLASS_CRadioField = Util.UnboxIntPtr(Util.Call(Util.CheckedGetMethod(_NGEMRRunTempl_methods, _NGEMRRunTempl_namespace + @"CRadioField.GetThisClass")));
        public static readonly IntPtr _RUNTIME_CLASS_CDataSheetField = Util.UnboxIntPtr(Util.Call(Util.CheckedGetMethod(_NGEMRRunTempl_methods, _NGEMRRunTempl_namespace + @"CDataSheetField.GetThisClass")));
        /// <summary>
        /// Kept next to the data sheet field's runtime class so both are resolved with the same
        /// namespace prefix.
        /// </summary>
        public static readonly MethodInfo _CDataSheetField_DDX_Field = Util.CheckedGetMethod(_NGEMRRunTempl_methods, _NGEMRRunTempl_namespace + @"CDataSheetField.DDX_Field");
        #endregion

        #region Harmony

        /// <summary>
        /// One Harmony instance, identified by a fixed id, is shared for all patches. Patches
        /// applied through it can be found or removed by that id.
        /// </summary>
        private static readonly Harmony _harmony = new Harmony("com.oblera.nextgenoperations");

        #endregion
    }
}
