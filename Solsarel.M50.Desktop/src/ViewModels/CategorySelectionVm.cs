using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Collections;
using Solsarel.Core.Dialog;
using Solsarel.Domain.Common;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class CategorySelectionVm : ViewModelBase, ISelectionViewModel<Category>
{
    readonly IDialogService _dialogService;
    readonly ICategoryService _categoryService;
    readonly IFactory<CategoryEditDialogVm> _editDialogVmFactory;
    private readonly ILogger<CategorySelectionVm>? _logger;

    [ObservableProperty] private CategoryNode? _selectedCategoryNode;
    [ObservableProperty] private HierarchicalTreeDataGridSource<CategoryNode> _categoryTreeSource;

    public string RootCategory { get; set; } = null!;
    public bool ShowRootCategory { get; set; } = true;

    /// <summary>
    /// The category being edited; its sub-categories are excluded from being a parent.
    /// </summary>
    public Category? EditingCategory { get; set; }

    readonly Lock _filterLock = new();

    object? ISelectionViewModel.Selection => Selection;
    public Category? Selection => SelectedCategoryNode?.Category;
    public RangeObservableCollection<CategoryNode> Categories { get; } = new();

    public CategorySelectionVm(
        ICategoryService categoryService, 
        IDialogService dialogService,
        IFactory<CategoryEditDialogVm> editDialogVmFactory,
        ILogger<CategorySelectionVm>? logger = null)
    {
        _categoryService = categoryService;
        _dialogService = dialogService;
        _editDialogVmFactory = editDialogVmFactory;
        _logger = logger;

        var categoryTreeSource = new HierarchicalTreeDataGridSource<CategoryNode>(Categories)
        {
            Columns =
            {
                new HierarchicalExpanderColumn<CategoryNode>(new TemplateColumn<CategoryNode>(string.Empty, "NameCell", null,
                    new GridLength(1, GridUnitType.Star),
                    new TemplateColumnOptions<CategoryNode>
                    {
                        TextSearchValueSelector = (x) => x.Name,
                    }),
                    x => x.Children, null,
                    node => node.IsExpanded)
            }
        };

        CategoryTreeSource = categoryTreeSource;
        CategoryTreeSource.RowSelection!.SelectionChanged += OnCategoryGridSourceSelectionChanged;
    }

    public async Task<IList<Category>> GetSubCategoriesAsync(CategoryNode node)
    {
        return await _categoryService.GetCategoryAndChildrenAsync(node.Category.Path);
    }

    public override async Task OnDeactivatedAsync()
    {
        // Clears under the lock so an in-progress SetSelectedNode does not walk a list that is
        // being emptied.
        using (_filterLock.EnterScope())
        {
            Categories.Clear();
        }
        await base.OnDeactivatedAsync();
    }

    /// <summary>
    /// Select the given category in the tree, or clear the selection if none was provided.
    /// </summary>
    public void SelectCategory(Category? category)
    {
        if (category == null)
        {
            ClearGridSelection();
            return;
        }
        SetSelectedNode(category);
    }

    /// <summary>
    /// Re-populate the list of categories after a delete or update.
    /// Do not preserve the selection.
    /// </summary>
    public async Task PopulateCategoryListAsync()
    {
        // Groups categories by depth, the number of path segments minus one, so parents are always
        // built before their children. For example "/a/b/" trims to "a/b", splits into 2 segments
        // and gets depth 1. The groups are ordered by depth ascending.
        var categories = (await _categoryService.GetCategoryAndChildrenAsync(RootCategory))
            .Select(category => (depth: category.Path.TrimStart('/').TrimEnd('/').Split('/').Length - 1,
                category: category))
            .GroupBy(x => x.depth)
            .OrderBy(x => x.Key)
            .ToArray();

        CategoryNode? rootCategoryNode = null;
        List<CategoryNode>? parentNodes = null;

        for (var i = 0; i < categories.Length; i++)
        {
            // Filters out the sub-categories of EditingCategory so they cannot be chosen as its
            // parent, while keeping EditingCategory itself because its path has the same length.
            // This is a plain prefix test.
            var categoryNodes = categories[i]
                .OrderBy(x => x.category.GetCategoryName())
                .Where(x => EditingCategory == null || !x.category.Path.StartsWith(EditingCategory.Path) || x.category.Path.Length == EditingCategory.Path.Length)
                .Select(x =>
                {
                    // A node's parent is the first node one level up whose path is a prefix of
                    // this path. If there is no such node, the node is added with no parent and is
                    // never attached below the root.
                    var node = new CategoryNode
                    {
                        Name = x.category.GetCategoryName(),
                        Parent = parentNodes?.FirstOrDefault(pcn => x.category.Path.StartsWith(pcn.Category.Path)),
                        Category = x.category,
                    };
                    node.Parent?.Children.Add(node);
                    return node;
                })
                .ToList();

            // if it's the first category, it will be the single root category that can't be deleted.
            if (i == 0)
                rootCategoryNode = categoryNodes.FirstOrDefault();

            // set the items for the next depth
            parentNodes = categoryNodes;
        }

        // An empty result, or a shallowest level removed entirely by the filter, leaves no root,
        // and the method throws before Categories is touched.
        if (rootCategoryNode == null)
            throw new Exception($"No root category found");

        using (_filterLock.EnterScope())
        {
            Categories.Clear();
            // When the root is hidden, its children become the top-level rows. The selection below
            // then falls on the first child instead of the root.
            Categories.AddRange(ShowRootCategory ? [rootCategoryNode] : rootCategoryNode.Children);
        }

        SetSelectedNode(Categories.FirstOrDefault()?.Category);
    }

    void SetSelectedNode(Category? category)
    {
        // Holds the same lock used when Categories is replaced, so the tree is not cleared or
        // rebuilt while a path is being resolved against it.
        using (_filterLock.EnterScope())
        {
            if (category == null)
            {
                ClearGridSelection();
                return;
            }

            // Get the list of nodes in the path to the desired node

            var nodeToFind = FindCategoryNode(Categories, category);
            if (nodeToFind == null)
            {
                ClearGridSelection();
                return;
            }

            // Walks up through Parent links and pushes each node, so popping yields the path from
            // the top-level row down to the target.
            var nodeHierarchy = new Stack<CategoryNode>();
            for (var currentNode = nodeToFind; currentNode != null; currentNode = currentNode.Parent)
                nodeHierarchy.Push(currentNode);
            // A hidden root is no row, so the path starts at its child.
            if (!ShowRootCategory)
                nodeHierarchy.Pop();

            if (nodeHierarchy.Count == 0)
            {
                ClearGridSelection();
                return;
            }

            // Start with the root node (first in the hierarchy)
            var currentNodeInStep = nodeHierarchy.Pop();
            var findNode = currentNodeInStep;
            // The top of the hierarchy is a top-level row.
            var index = Categories.FindIndex(x => x == findNode);
            var indexPath = new IndexPath(index);

            // Loop to find each child node in between 

            while (nodeHierarchy.Count > 0 && currentNodeInStep != null)
            {
                // Expand the current node to show its children
                currentNodeInStep.IsExpanded = true;

                // Get the next node in the hierarchy
                var nextNode = nodeHierarchy.Pop();

                // Find the child of the current node that matches the next node in the hierarchy
                index = currentNodeInStep.Children.FindIndex(x => x == nextNode);
                // If a child is missing, the loop stops and the path is reset to default.
                currentNodeInStep = index < 0 ? null : nextNode;

                // If the child was found, get the index path to the child node.
                // The index will be relative to the parent since it was passed, but the selection
                // model must be passed a complete full IndexPath relative to the root item(s).
                // The append method will do this for us.
                indexPath = index < 0 ? default : indexPath.Append(index);
            }

            // set the index path to the selected node. Each time we found a child
            // node, we appended the path to the one before it
            try
            {
                // Setting an index path that does not resolve can throw from the grid. This is
                // only logged, so selection failures never reach the caller.
                GetGridRowSelection<CategoryNode>(CategoryTreeSource).SelectedIndex = indexPath;
            }
            catch (Exception e)
            {
                _logger?.LogDebug(e, "Failed to set grid selection for category");
            }
        }
    }

    void ClearGridSelection()
    {
        var rowSelection = GetGridRowSelection<CategoryNode>(CategoryTreeSource);
        rowSelection.Clear();
        SelectedCategoryNode = null;
    }

    CategoryNode? FindCategoryNode(IList<CategoryNode> categoryNodes, Category category)
    {
        if (category == null)
            return null;

        foreach (var node in categoryNodes)
        {
            // Matches by Guid rather than by reference, because nodes are rebuilt on every
            // repopulate and callers pass Category instances from before the rebuild.
            if (node.Category.Guid == category.Guid)
                return node;

            var foundChild = FindCategoryNode(node.Children, category);
            if (foundChild != null)
                return foundChild;
        }

        return null;
    }

    bool CanModifyCategory()
    {
        // The root category, compared case-insensitively by path, can never be edited or deleted.
        return SelectedCategoryNode != null &&
               !string.Equals(SelectedCategoryNode.Category.Path, RootCategory,
                   StringComparison.OrdinalIgnoreCase);
    }

    async Task<bool> VerifyCategoryEdit(Category category)
    {
        // Another category at the target path counts as a collision; the category being edited,
        // found at its own unchanged path, does not.
        var hasCollision = await _categoryService.GetCategoryByPathAsync(category.Path);

        if (string.IsNullOrEmpty(category.Path) || (hasCollision != null && hasCollision.Guid != category.Guid))
        {
            await _dialogService.ShowMessage("Error", $"Category {category.GetCategoryName()} already exists.", "Okay", "Cancel", false);
            return false;
        }

        return true;
    }

    [RelayCommand]
    async Task NewCategory(Category parentCategory) //parentCategory is the category where to put the new category
    {
        Category? window_result = null;
        // Reopens the dialog after a failed verification, seeding it with a deep copy of the last
        // input so the user's entry is kept. Cancel is the only way out without saving.
        while (true)
        {
            var editDialogVm = _editDialogVmFactory.Create();
            editDialogVm.Category = window_result?.GetDeepCopy() ?? new Category() { Path = RootCategory };
            editDialogVm.RootCategory = RootCategory;
            editDialogVm.ParentCategory = parentCategory;

            await _dialogService.ShowDialogAsync(editDialogVm);
            if (editDialogVm.Result == MessageBoxDialogResult.Cancel)
                break;

            var editedCategory = editDialogVm.Category;
            window_result = editedCategory; //result for possible repeation

            if (!await VerifyCategoryEdit(editedCategory))
                continue;

            await _categoryService.InsertCategoryAsync(editedCategory);
            await PopulateCategoryListAsync();
            SelectCategory(editedCategory);
            break;
        }
    }

    [RelayCommand(CanExecute = nameof(CanModifyCategory))]
    async Task EditCategory()
    {
        if (SelectedCategoryNode == null)
            return;

        var selectedCategory = SelectedCategoryNode.Category;

        Category? window_result = null;
        Category? parentCategory_win = null;
        while (true)
        {
            var editDialogVm = _editDialogVmFactory.Create();
            editDialogVm.RootCategory = RootCategory;
            editDialogVm.Category = window_result?.GetDeepCopy() ?? selectedCategory.GetDeepCopy();
            editDialogVm.ParentCategory = parentCategory_win ?? await _categoryService.GetCategoryParent(editDialogVm.Category);
            await _dialogService.ShowDialogAsync(editDialogVm);

            if (editDialogVm.Result == MessageBoxDialogResult.Cancel)
                break;

            var editedCategory = editDialogVm.Category;
            window_result = editedCategory;
            parentCategory_win = editDialogVm.ParentCategory;
            if (!await VerifyCategoryEdit(editedCategory))
                continue;

            // nothing changed
            if (CategoryData.ValuesEqual(editedCategory, selectedCategory))
                return;

            // get the category + all children's and replace the old path with the new path
            var categories = await _categoryService.GetCategoryAndChildrenAsync(selectedCategory.Path);
            // Rewrites the path prefix of the category and every descendant so the children move
            // along with it. Only the leading old path is replaced.
            foreach (var category in categories)
                category.Path = editedCategory.Path + category.Path.Substring(selectedCategory.Path.Length);

            // update all the categories
            await _categoryService.UpdateCategoriesAsync(categories);

            // update the name in the grid
            SelectedCategoryNode.Category = editedCategory;

            await PopulateCategoryListAsync();
            SelectCategory(editedCategory);
            break;
        }
    }

    [RelayCommand(CanExecute = nameof(CanModifyCategory))]
    private async Task DeleteCategory()
    {
        if (SelectedCategoryNode?.Category == null)
            return;

        // Deletion is only allowed for categories with no sub-categories in storage, counting
        // children that EditingCategory filtered out of the tree.
        if ((await GetSubCategoriesAsync(SelectedCategoryNode)).Count > 1)
        {
            await _dialogService.ShowMessage("Error", "Category is not empty.", "Okay", "Cancel", false);
            return;
        }

        // save the deleted category and its parent and remove it
        var category = SelectedCategoryNode.Category;
        // The parent is captured before repopulating, because the old node objects are discarded.
        // Selection is then restored by Guid on the new tree.
        var parent = SelectedCategoryNode.Parent;
        await _categoryService.DeleteCategoryAsync(category);

        // repopulate the categories
        await PopulateCategoryListAsync();

        if (parent != null)
            SetSelectedNode(parent.Category);
    }

    ITreeDataGridRowSelectionModel<T> GetGridRowSelection<T>(ITreeDataGridSource source)
    {
        return source.Selection as ITreeDataGridRowSelectionModel<T> ??
               throw new InvalidOperationException("Expected a row selection model.");
    }

    void OnCategoryGridSourceSelectionChanged(object? sender, TreeSelectionModelSelectionChangedEventArgs<CategoryNode> e)
    {
        // Single selection is assumed. Only the first selected item is used.
        if (e.SelectedItems.Count > 0)
        {
            SelectedCategoryNode = e.SelectedItems[0];
            return;
        }

        SelectedCategoryNode = null;
    }

    /// <summary>
    /// Keeps the Edit and Delete enablement in step with the selection. Selecting a node also
    /// expands it.
    /// </summary>
    partial void OnSelectedCategoryNodeChanged(CategoryNode? value)
    {
        EditCategoryCommand.NotifyCanExecuteChanged();
        DeleteCategoryCommand.NotifyCanExecuteChanged();

        // expand the node when it's selected
        if (value != null)
            value.IsExpanded = true;
    }
}
