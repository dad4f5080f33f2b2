/*
 * Manages product tree node levels on top of ABP's generic CRUD service, overriding create and
 * update so that level names stay unique. Both overrides look up the submitted name with
 * FindByNameAsync before writing. Every insert and update here passes true so changes are saved
 * immediately, and the returned DTO is mapped from the saved entity. InitAsync hands seeding of
 * default levels to the seeder for the current tenant.
 */
using Jalrinix.ProductStructureManatement.Localization;
using Jalrinix.ProductStructureManatement.ProductStructures.Dtos;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.ProductStructureManatement.ProductStructures
{
    [Authorize]
    public class ProductTreeNodeLevelAppService : CrudAppService<ProductTreeNodeLevel, ProductTreeNodeLevelDto, Guid, ProductTreeNodeLevelRequestDto, ProductTreeNodeLevelCreateDto, ProductTreeNodeLevelUpdateDto>, IProductTreeNodeLevelAppService
    {
        private readonly IProductTreeNodeLevelDataSeeder _productTreeNodeLevelDataSeeder;
        private readonly IProductTreeNodeLevelRepository _productTreeNodeLevelRepository;

        /// <summary>
        /// The repository is passed to the base CRUD service and also kept in its typed form,
        /// because FindByNameAsync is only on the specific interface.
        /// </summary>
        public ProductTreeNodeLevelAppService(IProductTreeNodeLevelDataSeeder productTreeNodeLevelDataSeeder, IProductTreeNodeLevelRepository repository) : base(repository)
        {
            // Sets the resource that L uses, so L["NameCannotRepeat"] in CreateAsync resolves from
            // this module's localization.
            LocalizationResource = typeof(ProductStructureManatementResource);
            ObjectMapperContext = typeof(ProductStructureManatementApplicationModule);
            _productTreeNodeLevelDataSeeder = productTreeNodeLevelDataSeeder;
            _productTreeNodeLevelRepository = repository;
        }


        [UnitOfWork]
        public async override Task<ProductTreeNodeLevelDto> CreateAsync(ProductTreeNodeLevelCreateDto input)
        {
            var exist = await _productTreeNodeLevelRepository.FindByNameAsync(input.Name);
            if (exist != null)
            {
                throw new UserFriendlyException(L["NameCannotRepeat"]);
            }
            else
            {
                // The new level belongs to the current tenant, and its third constructor argument
                // is always false on creation.
                var obj = new ProductTreeNodeLevel(GuidGenerator.Create(), input.Name, false, input.Sort, CurrentTenant.Id);
                obj = await _productTreeNodeLevelRepository.InsertAsync(obj, true);
                return ObjectMapper.Map<ProductTreeNodeLevel, ProductTreeNodeLevelDto>(obj);
            }
        }

        [UnitOfWork]
        public async override Task<ProductTreeNodeLevelDto> UpdateAsync(Guid id, ProductTreeNodeLevelUpdateDto input)
        {
            // There are three cases. If another level already has this name, the update is
            // rejected. If the name belongs to this level, only Sort changes and the found entity
            // is reused. If the name is unused, the level is loaded by id and renamed. For
            // example, renaming level A to a name held by level B throws.
            var level = await _productTreeNodeLevelRepository.FindByNameAsync(input.Name);
            if (level != null && level.Id != id)
            {
                throw new UserFriendlyException(input.Name + "名称已经存在");
            }
            else if (level != null && level.Id == id)
            {
                level.Sort = input.Sort;
                level = await _productTreeNodeLevelRepository.UpdateAsync(level, true);
                return ObjectMapper.Map<ProductTreeNodeLevel, ProductTreeNodeLevelDto>(level);
            }
            else
            {
                // GetAsync throws if no level has this id.
                var obj = await _productTreeNodeLevelRepository.GetAsync(id);
                obj.SetName(input.Name);
                obj.Sort = input.Sort;
                obj = await _productTreeNodeLevelRepository.UpdateAsync(obj, true);
                return ObjectMapper.Map<ProductTreeNodeLevel, ProductTreeNodeLevelDto>(obj);
            }
        }


        public async Task<ListResultDto<ProductTreeNodeLevelDto>> GetListAllAsync()
        {
            // Returns every level in one list, with no paging or sorting.
            var objs = await _productTreeNodeLevelRepository.ToListAsync();
            var dtos = objs.Select(x => ObjectMapper.Map<ProductTreeNodeLevel, ProductTreeNodeLevelDto>(x)).ToList();
            return new ListResultDto<ProductTreeNodeLevelDto>(dtos);
        }

        public async Task InitAsync()
        {
            await _productTreeNodeLevelDataSeeder.RunAsync(CurrentTenant.Id);
        }


        /// <summary>
        /// 修改是否可维护SOP
        /// </summary>
        public async Task<ProductTreeNodeLevelDto> UpdateIsCanMaintainedSopAsync(Guid id, bool isCanMaintainedSop)
        {

            // Loads the level, changes only this flag through its setter, and saves it
            // immediately.
            var obj = await _productTreeNodeLevelRepository.GetAsync(id);
            obj.SetIsCanMaintainedSop(isCanMaintainedSop);
            obj = await _productTreeNodeLevelRepository.UpdateAsync(obj, true);
            return ObjectMapper.Map<ProductTreeNodeLevel, ProductTreeNodeLevelDto>(obj);
        }
    }
}
