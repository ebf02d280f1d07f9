namespace Storage.Server.Contracts.Categories;

/// <summary>
/// System is 0 and is therefore the default value of an unset field.
/// </summary>
public enum CategoryType
{
    System = 0,                   
    Admin = 1,                
    User = 2,

    /// <summary>Categories of files, the default of CategoryController.GetByType (another version); a new value.</summary>
    File = 3
}

/// <summary>
/// All is 0, so an unset availability allows assignment by anyone.
/// </summary>
public enum CategoryAssignmentAvailability
{
    All = 0,                 
    Selected = 1,             
    AdminsOnly = 2,           
    SystemOnly = 3            
}
