-- SelraBex database: the payroll program writes these rows; SelraBex reads them and writes only what its jobs write.

CREATE TABLE IF NOT EXISTS bes_data
(
    id               serial PRIMARY KEY,
    file_name        varchar(200),
    firm_name        varchar(200),
    firm_tax_no      varchar(20),
    year_of_per      integer,
    month_of_per     integer,
    data_type        smallint,
    cont_type        smallint,
    json             bytea,
    request_id       varchar(100),
    operation_date   timestamp,
    ans_date         timestamp,
    create_date_time timestamp,
    sync_date        timestamp
);

CREATE TABLE IF NOT EXISTS auto_ind_pend
(
    id         serial PRIMARY KEY,
    firm_code  varchar(50),
    per_code   varchar(50),
    status     smallint,
    end_reason smallint DEFAULT 0,
    beg_date   timestamp,
    end_date   timestamp,
    sync_date  timestamp
);

CREATE TABLE IF NOT EXISTS bes_end_reason
(
    id          smallint PRIMARY KEY,
    description varchar(100)
);

INSERT INTO bes_end_reason (id, description) VALUES
    (1, 'Otomatik Katılımcı'),
    (2, 'Plandan Ayrılma İsteği'),
    (3, 'Grup Katılımcı Plandan Kaldırılma'),
    (4, 'Ölüm'),
    (5, 'Diğer Nedenler')
ON CONFLICT (id) DO NOTHING;
