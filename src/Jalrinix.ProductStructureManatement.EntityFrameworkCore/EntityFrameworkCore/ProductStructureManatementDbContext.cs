/*
 * Maps the product-structure entities for EF Core on top of ABP's base context. Instance and
 * template trees get the same shape: a self-referencing parent and children, optional models,
 * linked children and spare parts, each tied by a foreign key on the dependent row.
 */
using Jalrinix.ProductStructureManatement.ProductStructures;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.ProductStructureManatement.EntityFrameworkCore;

public class ProductStructureManatementDbContext : AbpDbContext<ProductStructureManatementDbContext>
{
    public DbSet<Product> Products { get; set; }
    public DbSet<ProductTree> ProductTrees { get; set; }
    public DbSet<ProductTemplateTree> ProductTemplateTrees { get; set; }
    public DbSet<ProductTreeNodeLevel> ProductTreeNodeLevels { get; set; }

    public ProductStructureManatementDbContext(DbContextOptions<ProductStructureManatementDbContext> options)
        : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        // Children and Parent share ParentId, so nodes loaded into one context are linked to their
        // loaded parents by EF.
        builder.Entity<ProductTree>(b =>
        {
            b.HasMany(x => x.Children).WithOne(x => x.Parent).HasForeignKey(x => x.ParentId);
            b.HasMany(x => x.OptionalModels).WithOne().HasForeignKey(x => x.TreeId);
            b.HasMany(x => x.LinkedChildren).WithOne().HasForeignKey(x => x.TreeId);
            // Instance and template nodes key spare parts on different columns: ProductTreeId here
            // and ProductTemplateTreeId below.
            b.HasMany(x => x.SpareParts).WithOne().HasForeignKey(x => x.ProductTreeId);
        });
        builder.Entity<ProductTemplateTree>(b =>
        {
            b.HasMany(x => x.Children).WithOne(x => x.Parent).HasForeignKey(x => x.ParentId);
            b.HasMany(x => x.OptionalModels).WithOne().HasForeignKey(x => x.TreeId);
            b.HasMany(x => x.LinkedChildren).WithOne().HasForeignKey(x => x.TreeId);
            b.HasMany(x => x.SpareParts).WithOne().HasForeignKey(x => x.ProductTemplateTreeId);
        });
        // The composite key lets a given child be linked to a tree only once; a second link of the
        // same pair fails on save.
        builder.Entity<LinkedTree>().HasKey(x => new { x.TreeId, x.ChildId });
        builder.Entity<LinkedTemplateTree>().HasKey(x => new { x.TreeId, x.ChildId });
        // Spare parts are made with their id and added through the node; a store-generated id would make
        // them look saved already.
        builder.Entity<ProductSparePart>().Property(x => x.Id).ValueGeneratedNever();
    }
}
