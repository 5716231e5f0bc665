create table customFieldData (elementid nvarchar(50), content nvarchar(max), configKind nvarchar(10))
insert into customFieldData values ('a298cb82_0', '{"costom1":{"Caption":"Brand","Width":80}}', 'grid'),
    ('9ad635a4_0_Out', '{"costom1":{"Caption":"Batch","Width":60}}', 'grid'),
    ('a298cb82_0', '[{"Name":"costom1","Label":"Member","Type":"text"}]', 'form')
GO
create table CustomBillDetailColumnsDefines (BillType int, InOrOut nvarchar(10), CustomerOrder int, CustomerCaption nvarchar(50))
insert into CustomBillDetailColumnsDefines values (305, '', 1, ''), (11, 'O', 1, '')
GO
create table CustomBillColumnsDefines (BillType int, CustomerOrder int, CustomerCaption nvarchar(50))
insert into CustomBillColumnsDefines values (305, 1, '')
