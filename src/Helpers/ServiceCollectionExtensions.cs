/*
 * Wires the reporting module into the host. It describes the module to the framework, puts its
 * language and UI settings models into static registries, and configures AutoMapper from the
 * assembly holding the mapping definitions. It also adds a menu provider and registers the report
 * and query services in the container. The menu elements are built by a delegate on request rather
 * than at registration, and form one group with two links whose addresses match the module's page
 * routes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Velranex.Core.Interfaces.Services;
using Velranex.Core.Models.Language;
using Velranex.Core.Views.Components.Menu;
using Velranex.Core.Views.Helpers;
using Velranex.Core.Views.Helpers.Menu;
using Velranex.Reporting.Implementation.Helpers;
using Velranex.Reporting.Implementation.Services;
using Velranex.Reporting.Interfaces;
using Velranex.Reporting.Models.Language;
using Velranex.Reporting.Models.Ui;
using Microsoft.Extensions.DependencyInjection;

namespace Velranex.Reporting.Views.Helpers
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// These three version parts are passed into the module descriptor below.
        /// </summary>
        public static int MajorVersion { get; } = 1;
        public static int MinorVersion { get; } = 0;
        public static int PatchVersion { get; } = 1;
        /// <summary>
        /// Route constants; URL_REPORTING matches the route declared on ReportingPage.
        /// </summary>
        public const string URL_PRECOMPILED_REPORTING = "/precompiled-reporting";
        public const string URL_REPORTING = "/reporting";
        /// <summary>
        /// Ties the menu group to its items, because each item's GroupId must equal the group's
        /// Identifier.
        /// </summary>
        private const string REPORTING_GROUP_MENU = "reporting";

        /// <summary>
        /// Registers services into container
        /// </summary>
        public static IServiceCollection AddClinSysReporting(this IServiceCollection services)
        {
            // The descriptor carries the same version properties and model types that are also
            // registered statically just below.
            services.AddVelranexModule(new VelranexModuleDescriptor()
            {
                Name = "Reporting",
                Description = "Reporting module",
                MajorVersion = MajorVersion,
                MinorVersion = MinorVersion,
                PatchVersion = PatchVersion,
                LanguageModelTypes = new List<Type>() { typeof(ReportingLanguageModel) },
                UiSettingsModelType = typeof(ReportingUiSettingsModel)
            });
            // This call, the UI model call and the menu addition act on static members rather than
            // on the service collection, so they take effect as soon as this method runs.
            RegisteredLanguageModels.RegisterModel(new ReportingLanguageModel());
            IUiService.AddUiModel(typeof(ReportingUiSettingsModel));
            // AllowNullCollections keeps null source collections null instead of mapping them to
            // empty ones, and mapping profiles are picked up from the assembly containing
            // ReportingMapperDefinitions.
            services.AddAutoMapper(cfg => { cfg.AllowNullCollections = true; }, typeof(ReportingMapperDefinitions));
            // The delegate ignores its argument and builds a fresh list each time it is called.
            NavMenu.ModuleMenus.Add(_ => SetMenuElements());
            // Scoped lifetime gives one instance of each service per dependency-injection scope,
            // and returning the collection lets callers keep chaining.
            return services
                .AddScoped<IReportService, ReportService>()
                .AddScoped<IQueryConditionService, QueryConditionService>()
                .AddScoped<IAdvancedQueryService, AdvancedQueryService>()
                .AddScoped<IReportTemplateService, ReportTemplateService>()
                .AddScoped<IQueryTargetConnectionService, QueryTargetConnectionService>()
                .AddScoped<IPrecompiledReportTemplateService, PrecompiledReportTemplateService>();
        }

        private static Task<List<MenuElement>> SetMenuElements()
        {
            List<MenuElement> menuList = new List<MenuElement>();

            menuList.Add(new MenuGroup<ReportingLanguageModel>
            {
                Identifier = REPORTING_GROUP_MENU,
                NameSelector = x => x.Menu.Reporting,
                Icon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.73 3H8.27L3 8.27v7.46L8.27 21h7.46L21 15.73V8.27L15.73 3zM12 17.3c-.72 0-1.3-.58-1.3-1.3 0-.72.58-1.3 1.3-1.3.72 0 1.3.58 1.3 1.3 0 .72-.58 1.3-1.3 1.3zm1-4.3h-2V7h2v6z\"/>",
                OrderNumber = 5
            });

            // OrderNumber 1 here and 2 on the query editor link give the two items distinct
            // positions within the group.
            menuList.Add(new MenuItem<ReportingUiSettingsModel, ReportingLanguageModel>
            {
                GroupId = REPORTING_GROUP_MENU,
                NameSelector = x => x.Menu.PrecompiledReporting,
                UiSettingsSelector = x => x.PrecompiledReport,
                Href = "./precompiled-reporting",
                Icon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3h-4.18C14.4 1.84 13.3 1 12 1c-1.3 0-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm2 14H7v-2h7v2zm3-4H7v-2h10v2zm0-4H7V7h10v2z\"/>",
                OrderNumber = 1,
            });
            // Reuses the group's name selector, so this link and its group show the same localized
            // text.
            menuList.Add(new MenuItem<ReportingUiSettingsModel, ReportingLanguageModel>
            {
                GroupId = REPORTING_GROUP_MENU,
                NameSelector = x => x.Menu.Reporting,
                UiSettingsSelector = x => x.QueryEditor,
                Href = "./reporting",
                Icon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3h-4.18C14.4 1.84 13.3 1 12 1c-1.3 0-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm2 14H7v-2h7v2zm3-4H7v-2h10v2zm0-4H7V7h10v2z\"/>",
                OrderNumber = 2,
            });

            // Nothing is awaited, so the list is wrapped in an already completed task.
            return Task.FromResult(menuList);
        }
    }
}
