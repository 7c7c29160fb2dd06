-- Schema the jobs use, MySQL/MariaDB dialect. scripts/services.sh loads it into the platform
-- database, each tenant's database (which stands in for its SQL Server database here) and each
-- tenant's ERP database; a table that one of them does not use stays empty there.

-- Platform
CREATE TABLE u_org_store (
  id BIGINT PRIMARY KEY,
  org_id CHAR(36) NOT NULL,
  name VARCHAR(100) NULL
);

CREATE TABLE u_org_employee (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  org_id CHAR(36) NOT NULL,
  login_name VARCHAR(100) NOT NULL,
  pass_word VARCHAR(200) NOT NULL,
  is_backend TINYINT(1) NOT NULL DEFAULT 0,
  status INT NOT NULL DEFAULT 1
);

CREATE TABLE sys_job (
  id BIGINT PRIMARY KEY,
  name VARCHAR(100) NULL,
  class_full_name VARCHAR(300) NOT NULL,
  is_enabled TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE u_org_job_rel (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  org_id CHAR(36) NOT NULL,
  sys_job_id BIGINT NOT NULL
);

CREATE TABLE u_org_job_log (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  org_id CHAR(36) NOT NULL,
  sys_job_id BIGINT NOT NULL,
  created_date DATETIME(6) NOT NULL,
  content LONGTEXT NOT NULL,
  execute_status INT NULL
);

CREATE TABLE tb_sys_config_param (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  config_key VARCHAR(100) NOT NULL,
  config_value TEXT NULL
);

-- Tenant: market
CREATE TABLE tb_mkt_base (
  id BIGINT PRIMARY KEY,
  s_time DATETIME NOT NULL,
  e_time DATETIME NOT NULL,
  is_enable TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE tb_mkt_book_fair (
  id BIGINT PRIMARY KEY,
  store_id BIGINT NOT NULL,
  sys_user_id BIGINT NOT NULL
);

-- Tenant: stock (one tb_sto_whse_sku_stock{store_id} table per store; store 1's here)
CREATE TABLE tb_sto_whse_sku_stock1 (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  whse_id BIGINT NOT NULL,
  area_id BIGINT NOT NULL,
  shelf_id BIGINT NOT NULL,
  specset VARCHAR(500) NULL,
  product_id BIGINT NOT NULL,
  count INT NOT NULL DEFAULT 0
);

CREATE TABLE tb_whse_stock_change_log (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  store_id BIGINT NOT NULL,
  source_biz_no VARCHAR(100) NULL,
  source_biz_type INT NOT NULL,
  source_biz_name VARCHAR(100) NULL,
  change_content LONGTEXT NULL,
  is_changed TINYINT(1) NOT NULL,
  create_time DATETIME(6) NOT NULL,
  remark VARCHAR(500) NULL
);

-- Tenant: store payments
CREATE TABLE tb_sto_store (
  id BIGINT PRIMARY KEY,
  name VARCHAR(100) NULL
);

CREATE TABLE tb_sto_pos (
  id BIGINT PRIMARY KEY,
  store_id BIGINT NOT NULL,
  no VARCHAR(10) NOT NULL
);

CREATE TABLE tb_sto_pay_base (
  id BIGINT PRIMARY KEY,
  store_id BIGINT NOT NULL,
  app_id VARCHAR(100) NOT NULL,
  app_key VARCHAR(200) NOT NULL,
  source_no VARCHAR(20) NOT NULL DEFAULT '',
  is_enabled TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE tb_sto_pay_terminal (
  id BIGINT PRIMARY KEY,
  store_id BIGINT NOT NULL,
  pay_app_id BIGINT NOT NULL,
  merchant_code VARCHAR(50) NOT NULL,
  terminal_code VARCHAR(50) NOT NULL,
  channel INT NULL,
  order_index INT NOT NULL DEFAULT 0,
  is_enabled TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE tb_sto_pay_teriminal_pos_rel (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  pos_id BIGINT NOT NULL,
  pay_teriminal_id BIGINT NOT NULL
);

CREATE TABLE tb_sto_pay_log (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  store_id BIGINT NOT NULL,
  merchant_code VARCHAR(50) NULL,
  terminal_code VARCHAR(50) NULL,
  pay_amount INT NOT NULL,
  pay_code VARCHAR(50) NULL,
  pay_biz_no VARCHAR(100) NULL,
  source_biz_no VARCHAR(100) NULL,
  source_biz_remark VARCHAR(200) NULL,
  extern_param TEXT NULL,
  transaction_id VARCHAR(100) NULL,
  third_party_name VARCHAR(50) NULL,
  thirdparty_order_id VARCHAR(100) NULL,
  thirdparty_pay_info VARCHAR(500) NULL,
  thirdparty_buyer_id VARCHAR(100) NULL,
  thirdparty_buyer_name VARCHAR(100) NULL,
  create_time DATETIME(6) NOT NULL,
  status INT NOT NULL,
  update_time DATETIME(6) NULL,
  reason VARCHAR(500) NULL
);

CREATE TABLE tb_sto_pay_refund_log (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  store_id BIGINT NOT NULL,
  pay_log_id BIGINT NOT NULL,
  serial_number VARCHAR(50) NULL,
  refund_amount INT NOT NULL,
  transaction_id VARCHAR(100) NULL,
  create_time DATETIME(6) NOT NULL,
  update_time DATETIME(6) NULL,
  refund_status INT NOT NULL,
  reason VARCHAR(500) NULL,
  refund_remark VARCHAR(50) NULL
);

-- Tenant: member wallet (EWalletChangeBalanceV1/V2 run on SQL Server only; see p_member_account.sql)
CREATE TABLE tb_mbr_card_user (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  user_id BIGINT NOT NULL,
  balance DECIMAL(18,2) NOT NULL DEFAULT 0
);

CREATE TABLE tb_user_funds_flow (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  user_id BIGINT NOT NULL,
  amount DECIMAL(18,2) NOT NULL,
  trade_type INT NOT NULL,
  balance DECIMAL(18,2) NOT NULL,
  biz_type INT NOT NULL,
  biz_id BIGINT NOT NULL,
  serial_no VARCHAR(50) NULL,
  trade_no VARCHAR(100) NULL,
  order_no VARCHAR(100) NULL,
  pay_method INT NOT NULL,
  is_freeze TINYINT(1) NOT NULL,
  is_enable TINYINT(1) NOT NULL,
  trade_source INT NOT NULL,
  created_date DATETIME(6) NOT NULL,
  store_id BIGINT NOT NULL
);

CREATE TABLE tb_user_trade_record (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  user_id BIGINT NOT NULL,
  flow_id BIGINT NOT NULL,
  order_no VARCHAR(100) NULL,
  serial_no VARCHAR(50) NULL,
  amount DECIMAL(18,2) NOT NULL,
  trade_type INT NOT NULL,
  biz_type INT NOT NULL,
  pay_method INT NOT NULL,
  content VARCHAR(500) NULL,
  created_date DATETIME(6) NOT NULL
);

-- ERP
CREATE TABLE erp_operate_log (
  id BIGINT AUTO_INCREMENT PRIMARY KEY,
  action_url VARCHAR(500) NULL,
  source_biz_name VARCHAR(100) NULL,
  source_biz_no VARCHAR(100) NULL,
  source_biz_type INT NULL,
  source_ip VARCHAR(50) NULL,
  store_id BIGINT NOT NULL,
  emp_id BIGINT NOT NULL,
  emp_name VARCHAR(100) NULL,
  module_type INT NOT NULL,
  is_complete TINYINT(1) NOT NULL DEFAULT 0,
  complete_time DATETIME(6) NULL,
  create_time DATETIME(6) NOT NULL,
  request_content LONGTEXT NULL,
  response_content LONGTEXT NULL,
  update_time DATETIME(6) NULL
);
