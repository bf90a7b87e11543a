-- Schema of the ValneLix domain database (SQLite), matching the code-first model of DomainContainer.
-- Column types name the .NET type System.Data.SQLite reads back (bit, datetime, uniqueidentifier, ...).

CREATE TABLE "Activities" (
    "Id" INTEGER PRIMARY KEY
);

CREATE TABLE "Workflows" (
    "Id" INTEGER PRIMARY KEY,
    "Name" nvarchar,
    "DisplayName" nvarchar,
    "Description" nvarchar,
    "Type" int NOT NULL,
    "Notification" nvarchar,
    "ErrorNotificationMailAddress" nvarchar,
    "AlvotoId" uniqueidentifier,
    "LifeCycleStatus" int NOT NULL,
    "TimeSavings" int,
    "CostSavings" decimal
);

CREATE TABLE "ServiceAccounts" (
    "Id" INTEGER PRIMARY KEY,
    "AccountName" nvarchar,
    "Password" nvarchar,
    "Scope" int NOT NULL
);

CREATE TABLE "Workflow_Activity" (
    "Id" INTEGER PRIMARY KEY,
    "Prio" int NOT NULL,
    "AlvotoId" uniqueidentifier,
    "Disable" bit,
    "DisplayName" nvarchar,
    "RunCondition" nvarchar,
    "ExcludeFromWorkflowProgressOverview" bit,
    "WorkflowProgressLabel" nvarchar,
    "Activity_Id" int REFERENCES "Activities"("Id"),
    "Workflow_Id" int REFERENCES "Workflows"("Id"),
    "ServiceAccount_Id" int REFERENCES "ServiceAccounts"("Id")
);

CREATE TABLE "ServiceTypes" (
    "Id" INTEGER PRIMARY KEY,
    "Name" nvarchar
);

CREATE TABLE "Suppliers" (
    "Id" INTEGER PRIMARY KEY,
    "Name" nvarchar,
    "Description" nvarchar,
    "Email" nvarchar,
    "Reference" nvarchar,
    "Phone" nvarchar,
    "Orgnr" nvarchar,
    "AlvotoId" uniqueidentifier
);

CREATE TABLE "Services" (
    "Id" INTEGER PRIMARY KEY,
    "Name" nvarchar,
    "DisplayName" nvarchar,
    "Price" decimal,
    "Rent" decimal,
    "Description" nvarchar,
    "Manufacturer" nvarchar,
    "Status" int NOT NULL,
    "ImageUri" nvarchar,
    "Instanciate" bit,
    "InstanceCategory" nvarchar,
    "LookUpValue" nvarchar,
    "ErrorNotificationMailAddress" nvarchar,
    "AlvotoId" uniqueidentifier,
    "VendorItemId" nvarchar,
    "ManufacturerItemId" nvarchar,
    "Promoted" bit,
    "MaxQuantity" int,
    "AllowedForExpressCheckout" bit,
    "AllowedForNormalCheckout" bit,
    "ServiceType_Id" int REFERENCES "ServiceTypes"("Id"),
    "Supplier_Id" int REFERENCES "Suppliers"("Id")
);

CREATE TABLE "Service_ActivitySetting" (
    "Id" INTEGER PRIMARY KEY,
    "Disable" bit,
    "RunCondition" nvarchar,
    "AlvotoId" uniqueidentifier,
    "ServiceAccount_Id" int REFERENCES "ServiceAccounts"("Id"),
    "Service_Id" int REFERENCES "Services"("Id"),
    "Workflow_Activity_Id" int REFERENCES "Workflow_Activity"("Id")
);

CREATE TABLE "Categories" (
    "Id" INTEGER PRIMARY KEY
);

CREATE TABLE "Users" (
    "Id" INTEGER PRIMARY KEY,
    "UserID" nvarchar,
    "DisplayName" nvarchar,
    "ADObjectGuid" uniqueidentifier,
    "Department" nvarchar,
    "Users_Id" int REFERENCES "Users"("Id")
);

CREATE TABLE "Reviews" (
    "Id" INTEGER PRIMARY KEY,
    "Rating" int NOT NULL,
    "Text" nvarchar,
    "ServiceId" int NOT NULL REFERENCES "Services"("Id") ON DELETE CASCADE,
    "ReviewDate" datetime NOT NULL,
    "UserId" int NOT NULL REFERENCES "Users"("Id") ON DELETE CASCADE
);

CREATE TABLE "Requests" (
    "Id" INTEGER PRIMARY KEY,
    "Status" int NOT NULL
);

CREATE TABLE "ServiceInstances" (
    "Id" INTEGER PRIMARY KEY,
    "Status" int NOT NULL,
    "Service_Id" int REFERENCES "Services"("Id"),
    "User_Id" int REFERENCES "Users"("Id")
);

CREATE TABLE "ServiceInstance_Request" (
    "Id" INTEGER PRIMARY KEY,
    "Status" int NOT NULL,
    "Request_Id" int REFERENCES "Requests"("Id"),
    "ServiceInstance_Id" int REFERENCES "ServiceInstances"("Id"),
    "Workflow_Id" int REFERENCES "Workflows"("Id")
);

CREATE TABLE "RequestActivities" (
    "Id" INTEGER PRIMARY KEY,
    "Path" nvarchar,
    "Prio" int NOT NULL,
    "Status" int NOT NULL,
    "ActivityId" int,
    "WaitUntil" datetime,
    "ValidUntil" datetime,
    "ApproverId" nvarchar,
    "ProcessId" nvarchar,
    "DisplayName" nvarchar,
    "RunCondition" nvarchar,
    "BypassCondition" bit,
    "CompletedDate" datetime,
    "Approver_Id" int REFERENCES "Users"("Id"),
    "ServiceAccount_Id" int REFERENCES "ServiceAccounts"("Id"),
    "ServiceInstance_Request_Id" int REFERENCES "ServiceInstance_Request"("Id")
);

CREATE TABLE "ActivityLogs" (
    "Id" INTEGER PRIMARY KEY,
    "Message" nvarchar,
    "Timestamp" datetime NOT NULL,
    "Severity" int NOT NULL,
    "RunTicker" int,
    "RequestActivity_Id" int REFERENCES "RequestActivities"("Id")
);

CREATE TABLE "RequestActivityStatusLogs" (
    "Id" INTEGER PRIMARY KEY,
    "Status" int NOT NULL,
    "Timestamp" datetime NOT NULL,
    "RequestActivityId" int NOT NULL REFERENCES "RequestActivities"("Id") ON DELETE CASCADE
);

CREATE TABLE "DropdownSources" (
    "Id" INTEGER PRIMARY KEY
);

CREATE TABLE "PowershellWebservices" (
    "Id" INTEGER PRIMARY KEY
);

CREATE TABLE "RequestParameters" (
    "Id" INTEGER PRIMARY KEY,
    "ValueDisplayName" nvarchar,
    "Value" nvarchar,
    "Visible" int,
    "Required" bit,
    "Description" nvarchar,
    "Category" nvarchar,
    "AutoCompleteServiceURI" nvarchar,
    "PlaceholderText" nvarchar,
    "ValidationRegExp" nvarchar,
    "ValidationRegExpMessage" nvarchar,
    "InputDirective" nvarchar,
    "VariableDisplayName" nvarchar,
    "VariableName" nvarchar,
    "ParameterId" int,
    "Input" bit,
    "Type" nvarchar,
    "ValueEncrypted" bit,
    "ConnectedPowershellWebserviceConfiguration" nvarchar,
    "ResultObject" nvarchar,
    "ParameterPosition" int,
    "RowVersion" blob,
    "DropdownSource_Id" int REFERENCES "DropdownSources"("Id"),
    "PowershellWebservice_Id" int REFERENCES "PowershellWebservices"("Id"),
    "RequestActivity_Id" int REFERENCES "RequestActivities"("Id")
);

CREATE TABLE "Parameters" (
    "Id" INTEGER PRIMARY KEY,
    "AlvotoId" uniqueidentifier
);

CREATE TABLE "Service_ParameterSetting" (
    "Id" INTEGER PRIMARY KEY,
    "DisplayName" nvarchar,
    "Value" nvarchar,
    "Visible" int,
    "Required" bit,
    "Description" nvarchar,
    "Category" nvarchar,
    "AutoCompleteServiceURI" nvarchar,
    "PlaceholderText" nvarchar,
    "InstanceAttribute" bit,
    "PrimaryInstanceAttribute" bit,
    "ValidationRegExp" nvarchar,
    "ValidationRegExpMessage" nvarchar,
    "InputDirective" nvarchar,
    "AlvotoId" uniqueidentifier,
    "ConnectedPowershellWebserviceConfiguration" nvarchar,
    "SharedParameterTag" nvarchar,
    "ParameterPosition" int,
    "DropdownSource_Id" int REFERENCES "DropdownSources"("Id"),
    "Parameter_Id" int REFERENCES "Parameters"("Id"),
    "PowershellWebservice_Id" int REFERENCES "PowershellWebservices"("Id"),
    "Service_Id" int REFERENCES "Services"("Id"),
    "Workflow_Activity_Id" int REFERENCES "Workflow_Activity"("Id")
);

CREATE TABLE "RequestTags" (
    "Id" INTEGER PRIMARY KEY,
    "Name" nvarchar,
    "Description" nvarchar
);

CREATE TABLE "Service_RequestTagMappings" (
    "Id" INTEGER PRIMARY KEY,
    "ParameterId" int NOT NULL REFERENCES "Parameters"("Id") ON DELETE CASCADE,
    "RequestTagId" int NOT NULL REFERENCES "RequestTags"("Id") ON DELETE CASCADE,
    "ServiceId" int NOT NULL REFERENCES "Services"("Id") ON DELETE CASCADE
);

CREATE TABLE "RequestParameterMappings" (
    "Id" INTEGER PRIMARY KEY,
    "RequestParameterId" int NOT NULL REFERENCES "RequestParameters"("Id") ON DELETE CASCADE,
    "TagId" int NOT NULL REFERENCES "RequestTags"("Id") ON DELETE CASCADE
);

CREATE TABLE "Workflow_RequestTagMappings" (
    "Id" INTEGER PRIMARY KEY,
    "ParameterId" int NOT NULL REFERENCES "Parameters"("Id") ON DELETE CASCADE,
    "RequestTagId" int NOT NULL REFERENCES "RequestTags"("Id") ON DELETE CASCADE,
    "WorkflowId" int NOT NULL REFERENCES "Workflows"("Id") ON DELETE CASCADE
);

CREATE TABLE "Service_Workflow" (
    "Id" INTEGER PRIMARY KEY,
    "DisplayName" nvarchar,
    "AlvotoId" uniqueidentifier,
    "Service_Id" int REFERENCES "Services"("Id"),
    "Workflow_Id" int REFERENCES "Workflows"("Id")
);

CREATE TABLE "Workflow_ParameterSetting" (
    "Id" INTEGER PRIMARY KEY,
    "DisplayName" nvarchar,
    "Value" nvarchar,
    "Visible" int,
    "Required" bit,
    "Description" nvarchar,
    "Category" nvarchar,
    "AutoCompleteServiceURI" nvarchar,
    "PlaceholderText" nvarchar,
    "InstanceAttribute" bit,
    "PrimaryInstanceAttribute" bit,
    "ValidationRegExp" nvarchar,
    "ValidationRegExpMessage" nvarchar,
    "InputDirective" nvarchar,
    "AlvotoId" uniqueidentifier,
    "ConnectedPowershellWebserviceConfiguration" nvarchar,
    "SharedParameterTag" nvarchar,
    "ParameterPosition" int,
    "DropdownSource_Id" int REFERENCES "DropdownSources"("Id"),
    "Parameter_Id" int REFERENCES "Parameters"("Id"),
    "PowershellWebservice_Id" int REFERENCES "PowershellWebservices"("Id"),
    "Workflow_Activity_Id" int REFERENCES "Workflow_Activity"("Id")
);

CREATE TABLE "RequestStatusLogs" (
    "Id" INTEGER PRIMARY KEY,
    "Status" int NOT NULL,
    "TimeStamp" datetime NOT NULL,
    "RequestId" int NOT NULL REFERENCES "Requests"("Id") ON DELETE CASCADE
);

CREATE TABLE "RequestUpdates" (
    "Id" INTEGER PRIMARY KEY,
    "Date" datetime NOT NULL,
    "UserID" nvarchar,
    "Comments" nvarchar,
    "Request_Id" int REFERENCES "Requests"("Id")
);

CREATE TABLE "ReviewRatings" (
    "Id" INTEGER PRIMARY KEY,
    "Helpful" bit NOT NULL,
    "Timestamp" datetime NOT NULL,
    "ReviewId" int NOT NULL REFERENCES "Reviews"("Id") ON DELETE CASCADE,
    "UserId" int NOT NULL REFERENCES "Users"("Id") ON DELETE CASCADE
);

CREATE TABLE "UserSettings" (
    "Id" INTEGER PRIMARY KEY,
    "Key" nvarchar,
    "Value" nvarchar,
    "UserId" int NOT NULL REFERENCES "Users"("Id") ON DELETE CASCADE
);

CREATE TABLE "InventoryServices" (
    "Id" INTEGER PRIMARY KEY
);

CREATE TABLE "LicenseKeys" (
    "Id" INTEGER PRIMARY KEY,
    "LicenseKeyValue" nvarchar,
    "CompanyName" nvarchar,
    "ActivationCode" nvarchar
);

CREATE TABLE "LookUps" (
    "Id" INTEGER PRIMARY KEY
);

CREATE TABLE "PowershellCommandExtensions" (
    "Id" INTEGER PRIMARY KEY,
    "CommandName" nvarchar,
    "Module" nvarchar,
    "MutexName" nvarchar,
    "Dependencies" nvarchar,
    "ProxyScript" nvarchar
);

CREATE TABLE "Settings" (
    "Id" INTEGER PRIMARY KEY,
    "Key" nvarchar,
    "Category" nvarchar,
    "Type" nvarchar,
    "Protected" bit NOT NULL,
    "KeyDisplayName" nvarchar,
    "KeyDescription" nvarchar,
    "Origin" nvarchar
);

CREATE TABLE "SettingValues" (
    "Id" INTEGER PRIMARY KEY,
    "Value" nvarchar,
    "SettingId" int NOT NULL REFERENCES "Settings"("Id") ON DELETE CASCADE
);

CREATE TABLE "StringResources" (
    "Id" INTEGER PRIMARY KEY,
    "ResourceType" nvarchar,
    "CultureCode" nvarchar,
    "ResourceKey" nvarchar,
    "ResourceValue" nvarchar
);

CREATE TABLE "WebSiteLogs" (
    "Id" INTEGER PRIMARY KEY,
    "Message" nvarchar,
    "UserId" nvarchar,
    "StackTrace" nvarchar,
    "Type" int,
    "TimeStamp" datetime
);

CREATE TABLE "CategoryServices" (
    "Category_Id" int NOT NULL REFERENCES "Categories"("Id") ON DELETE CASCADE,
    "Service_Id" int NOT NULL REFERENCES "Services"("Id") ON DELETE CASCADE,
    PRIMARY KEY ("Category_Id", "Service_Id")
);
