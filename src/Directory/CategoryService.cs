/*
 * Manages a merchant's tree of categories with a generic payload T, on top of a category
 * repository that takes the merchant id on nearly every call. Reads return one level of a parent,
 * ancestors or descendants. Create stamps the owner, while update and move first check that the
 * new parent is neither the category itself nor one of its descendants, which would form a cycle.
 * Delete is refused while the category has children, so a subtree has to be removed from the
 * leaves up.
 */
using TorroZo.Common.Directory;
using TorroZo.Data.Repositories.Directory;

namespace TorroZo.Services.Directory;

/// <summary>
/// Service for managing hierarchical categories
/// </summary>
/// <typeparam name="T">Category data type implementing CategoryData interface</typeparam>
public class CategoryService<T> : IOEliteService where T : CategoryData
{
    private readonly CategoryRepository<T> _categoryRepository;

    public CategoryService(CategoryRepository<T> categoryRepository)
    {
        _categoryRepository = categoryRepository;
    }

    /// <summary>
    /// Get all categories or filtered by parent
    /// </summary>
    public async Task<List<Category<T>>> GetCategoriesAsync(
        DbObjectId merchantId,
        DbObjectId? parentId = null,
        string? purpose = null,
        bool includeHierarchy = true)
    {
        List<Category<T>> categories;
        
        // A null parentId asks for the top level, otherwise for the direct children of that
        // parent; purpose is passed through to the repository in both cases.
        if (parentId == null)
        {
            categories = await _categoryRepository.GetByParentIdAsync(merchantId, null, purpose);
        }
        else
        {
            categories = await _categoryRepository.GetByParentIdAsync(merchantId, parentId, purpose);
        }
        
        // The full fetch and hierarchy step run only for top-level requests; a request for a
        // parent's children returns that level as fetched, whatever includeHierarchy says.
        if (includeHierarchy && parentId == null)
        {
            // Build full hierarchy from root categories
            var allCategories = await _categoryRepository.GetAllAsync(merchantId, purpose);
            categories = BuildHierarchy(categories, allCategories);
        }
        
        return categories;
    }

    /// <summary>
    /// Get category by ID
    /// </summary>
    public async Task<Category<T>?> GetCategoryByIdAsync(DbObjectId categoryId, DbObjectId merchantId)
    {
        return await _categoryRepository.GetByIdAsync(categoryId, merchantId);
    }

    /// <summary>
    /// Get category with all ancestors
    /// </summary>
    public async Task<List<Category<T>>> GetCategoryWithAncestorsAsync(
        DbObjectId categoryId,
        DbObjectId merchantId)
    {
        return await _categoryRepository.GetCategoryWithAncestorsAsync(categoryId, merchantId);
    }

    /// <summary>
    /// Get all descendants of a category
    /// </summary>
    public async Task<List<Category<T>>> GetDescendantsAsync(
        DbObjectId categoryId,
        DbObjectId merchantId)
    {
        return await _categoryRepository.GetDescendantsAsync(categoryId, merchantId);
    }

    /// <summary>
    /// Create a new category
    /// </summary>
    public async Task<Category<T>> CreateCategoryAsync(Category<T> category, DbObjectId merchantId)
    {
        category.OwnerMerchantId = merchantId;
        
        var result = await _categoryRepository.CreateAsync(category);
        // A null from the repository becomes an exception, so callers get either the stored
        // category or an InvalidOperationException.
        if (result == null)
        {
            throw new InvalidOperationException("Failed to create category");
        }
        
        return result;
    }

    /// <summary>
    /// Update an existing category
    /// </summary>
    public async Task<Category<T>?> UpdateCategoryAsync(
        DbObjectId categoryId,
        Category<T> updates,
        DbObjectId merchantId)
    {
        var category = await _categoryRepository.GetByIdAsync(categoryId, merchantId);
        if (category == null)
            return null;
        
        // Cycle check, for example with A > B > C: moving A under A, B or C throws, while any
        // other id, or a null or empty parent, passes; descendants are loaded only when a real
        // parent id is given.
        if (updates.ParentId != null && !updates.ParentId.Value.IsNullOrEmpty())
        {
            var descendants = await _categoryRepository.GetDescendantsAsync(categoryId, merchantId);
            if (updates.ParentId.Value == categoryId || descendants.Any(d => d.Id == updates.ParentId.Value))
            {
                throw new InvalidOperationException("Cannot move category under itself or its own descendant");
            }
        }
        
        // Name, Purpose and CategoryData keep their stored values when the update carries null,
        // but SortOrder and ParentId are always copied, so a null ParentId in updates clears the
        // parent.
        category.Name = updates.Name ?? category.Name;
        category.SortOrder = updates.SortOrder;
        category.ParentId = updates.ParentId;
        category.Purpose = updates.Purpose ?? category.Purpose;
        category.CategoryData = updates.CategoryData ?? category.CategoryData;
        
        return await _categoryRepository.UpdateAsync(category);
    }

    /// <summary>
    /// Delete a category
    /// </summary>
    public async Task<bool> DeleteCategoryAsync(DbObjectId categoryId, DbObjectId merchantId)
    {
        // Check if category has children
        var children = await _categoryRepository.GetByParentIdAsync(merchantId, categoryId, null);
        // Any child blocks the delete with an exception, while a false from the repository's
        // delete is passed back as is.
        if (children.Any())
        {
            throw new InvalidOperationException("Cannot delete category with subcategories");
        }
        
        return await _categoryRepository.DeleteAsync(categoryId, merchantId);
    }

    /// <summary>
    /// Move category to new parent
    /// </summary>
    public async Task<Category<T>?> MoveCategoryAsync(
        DbObjectId categoryId,
        DbObjectId? newParentId,
        DbObjectId merchantId)
    {
        // Same cycle rule as UpdateCategoryAsync, but only ParentId changes; a null or empty
        // newParentId is stored without any check.
        var category = await _categoryRepository.GetByIdAsync(categoryId, merchantId);
        if (category == null)
            return null;
        
        // Validate: Cannot move under itself or its own descendant (prevent loops)
        if (newParentId != null && !newParentId.Value.IsNullOrEmpty())
        {
            var descendants = await _categoryRepository.GetDescendantsAsync(categoryId, merchantId);
            if (newParentId.Value == categoryId || descendants.Any(d => d.Id == newParentId.Value))
            {
                throw new InvalidOperationException("Cannot move category under itself or its own descendant");
            }
        }
        
        category.ParentId = newParentId;
        return await _categoryRepository.UpdateAsync(category);
    }

    /// <summary>
    /// Build hierarchical tree structure from flat list
    /// </summary>
    private List<Category<T>> BuildHierarchy(
        List<Category<T>> rootCategories,
        List<Category<T>> allCategories)
    {
        // ToDictionary throws on a duplicate id, so allCategories must hold each id only once.
        var categoryDict = allCategories.ToDictionary(c => c.Id);
        var childrenLookup = new Dictionary<DbObjectId, List<Category<T>>>();
        
        // Build parent-child lookup
        foreach (var category in allCategories)
        {
            // Groups each category under its parent's id and leaves out categories with no parent;
            // for example, parents X, X and Y give two children under X and one under Y.
            if (category.ParentId != null && !category.ParentId.Value.IsNullOrEmpty())
            {
                if (!childrenLookup.ContainsKey(category.ParentId.Value))
                {
                    childrenLookup[category.ParentId.Value] = new List<Category<T>>();
                }
                childrenLookup[category.ParentId.Value].Add(category);
            }
        }
        
        // Sort children by SortOrder
        foreach (var children in childrenLookup.Values)
        {
            // Orders each parent's children by ascending SortOrder; List.Sort is not stable, so
            // equal SortOrder values may come out in any order.
            children.Sort((a, b) => a.SortOrder.CompareTo(b.SortOrder));
        }
        
        // Set root categories
        return rootCategories;
    }
}
