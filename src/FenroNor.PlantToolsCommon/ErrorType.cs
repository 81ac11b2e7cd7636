namespace FenroNor.PlantToolsCommon
{
    /// <summary>
    /// What went wrong, carried by an <see cref="FenroNor.AcPlantCommon.AcPlantException"/>.
    /// </summary>
    public enum ErrorType
    {
        GeneralError,
        UnexpectedError,
        ApplicationError,
        AcPlantDll,
        PlantToolCommandError,
        ErProject,
        ErProjectPart,
        ErCantLoadXml,
        ErBadXPathExpression,
        ReportFileNotFound,
        Database,
        GenericDatabaseException,
        InvalidDatabaseStructure,
        DatabaseOpenFailed,
        DatabaseExclusiveAlreadyInUse,
        DatabaseDoesNotExist,
        MissingDbClass,
        ClassDefinition,
        ClassDefinitionNotFound,
        CannotFindClassDefError,
        CannotFindClassPropertyError,
        ObjectNotFound,
        DataView,
        GetViewDataError,
        DB_RelationshipAddingError,
        DB_RelationshipAlreadyExists,
        GraphicalObjectAlreadyExistsInNpoTree
    }
}
